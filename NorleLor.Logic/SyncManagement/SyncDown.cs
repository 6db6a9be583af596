/*
 * Downloads server data for the client by sending GET requests through the injected IHttpVerbs
 * client, with one method per resource path. Most getters await HttpGet and then read the client's
 * IsError flag. If the flag is set they raise IsErrorHandler, but they return whatever the call
 * produced either way, so callers learn of a failure through the event rather than through an
 * exception. HasConnectionAsync raises NoConnectionHandler when the client reports no connection.
 * DownloadIconsAsync fetches a list of icon names and saves each missing icon under the user's
 * Pictures folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using NorleLor.Logic.RemoteSignin.Interfaces;
using NorleLor.Logic.SyncManagement.Interfaces;
using NorleLor.Models.IncidentReporting;
using NorleLor.Models.StandardModels;
using NorleLor.Models.WebModels;

namespace NorleLor.Logic.SyncManagement
{
    /// <summary>
    /// A single instance implements every download interface and both ISyncError events, so all of
    /// those roles share one HTTP client.
    /// </summary>
    public class SyncDown : IHttpGetPupils, IHttpGetClasses, IHttpGetClassPupils, IHttpGetEvents, IHttpGetAppliedBehaviours, IHttpGetBehaviours, IHttpGetBehaviourCategories, IHttpGetIncidentSettings, IHttpGetIcons, ISyncError
    {
        /// <summary>
        /// The error state is read from this client's IsError property after each awaited call
        /// rather than taken from the call's result, so each check sees whatever the client holds
        /// at that moment.
        /// </summary>
        private IHttpVerbs _httpClient;

        public SyncDown(IHttpVerbs httpClient)
        {
            _httpClient = httpClient;
        }
        public async Task<IEnumerable<Class>> GetClassesAsync()
        {
            // Even when IsError is set, the value HttpGet produced is still returned, so callers
            // need the IsErrorHandler event to tell a failed fetch from a real result.
            IEnumerable<Class> classes = await _httpClient.HttpGet<IEnumerable<Class>>("/class/classes");
            if (_httpClient.IsError)
            {
                OnIsError();
            }

            return classes;

        }
        public async Task<IEnumerable<ClassStudent>> GetClassPupilAssociationsAsync()
        {

            IEnumerable<ClassStudent> classPupils = await _httpClient.HttpGet<IEnumerable<ClassStudent>>("/class/classpupils");
            if (_httpClient.IsError)
            {
                OnIsError();
            }

            return classPupils;
        }
        public async Task<IEnumerable<Student>> GetPupilsAsync()
        {
            IEnumerable<Student> pupils = await _httpClient.HttpGet<IEnumerable<Student>>("/class/pupils");
            if (_httpClient.IsError)
            {
                OnIsError();
            }

            return pupils;

        }
        public async Task<IEnumerable<Behaviour>> GetBehavioursAsync()
        {
            IEnumerable<Behaviour> behaviours;
            // This follows the same fetch, check and return pattern as the class getters, but uses
            // the settings path.
            behaviours = await _httpClient.HttpGet<IEnumerable<Behaviour>>("/settings/behaviours");
            if (_httpClient.IsError)
            {
                OnIsError();
            }

            return behaviours;

        }
        public async Task<IEnumerable<Behaviour>> GetDetentionBehavioursAsync()
        {
            IEnumerable<Behaviour> behaviours;
            // This returns the same Behaviour type as GetBehavioursAsync but uses its own server
            // path, so the two lists are fetched independently.
            behaviours = await _httpClient.HttpGet<IEnumerable<Behaviour>>("/settings/detentionbehaviours");
            if (_httpClient.IsError)
            {
                OnIsError();
            }

            return behaviours;

        }
        public async Task<IEnumerable<BehaviourDetentionGroup>> GetDetentionGroupsAsync()
        {
            IEnumerable<BehaviourDetentionGroup> detentionGroups;
            detentionGroups = await _httpClient.HttpGet<IEnumerable<BehaviourDetentionGroup>>("/settings/detentiongroups");
            if (_httpClient.IsError)
            {
                OnIsError();
            }

            return detentionGroups;

        }
        public async Task<IEnumerable<BehaviourCategory>> GetBehaviourCategoriesAsync()
        {
            IEnumerable<BehaviourCategory> behaviourCategories;
            behaviourCategories = await _httpClient.HttpGet<IEnumerable<BehaviourCategory>>("/settings/behaviourcategories");
            if (_httpClient.IsError)
            {
                OnIsError();
            }

            return behaviourCategories;
        }
        public async Task<IEnumerable<Event>> GetEventsAsync(bool isOverride = false)
        {
            // DateTime.MinValue in round-trip "o" format becomes the path segment, giving
            // 0001-01-01T00:00:00.0000000. The result is returned directly with no IsError check.
            return await _httpClient.HttpGet<IEnumerable<Event>>("/event/events/" + DateTime.MinValue.ToString("o"));

        }
        public async Task<DownloadModel> GetDataAsync()
        {
            // One request returns the whole DownloadModel. Like the event getters it skips the
            // IsError check, so a failure here raises no event.
            return await _httpClient.HttpGet<DownloadModel>("/applicationio/getapplicationdata");
        }


        public async Task<IEnumerable<AppliedBehaviour>> GetAppliedBehavioursAsync()
        {
            // This uses the same MinValue round-trip date segment as GetEventsAsync, but against
            // the applied behaviours path.
            return await _httpClient.HttpGet<IEnumerable<AppliedBehaviour>>("/event/appliedbehaviours/" + DateTime.MinValue.ToString("o"));

        }
        public async Task<IEnumerable<AppliedDetention>> GetAppliedDetentionsAsync()
        {
            return await _httpClient.HttpGet<IEnumerable<AppliedDetention>>("/event/applieddetentions");
        }
        public event EventHandler NoConnectionHandler;
        public event EventHandler IsErrorHandler;


        private void OnNoConnection()
        {
            // The sender is null, and the null-conditional call does nothing when no handler is
            // subscribed.
            NoConnectionHandler?.Invoke(null, EventArgs.Empty);
        }
        private void OnIsError()
        {
            IsErrorHandler?.Invoke(null, EventArgs.Empty);
        }

        public async Task<bool> HasConnectionAsync()
        {
            // This delegates to the client and only adds the NoConnectionHandler notification. The
            // boolean is returned unchanged either way.
            bool hasConnection = await _httpClient.HasConnectionAsync();
            if (!hasConnection)
            {
                OnNoConnection();
            }

            return hasConnection;

        }


        #region Incident Reporting


        public async Task<IEnumerable<Location>> GetLocationsAsync()
        {
            IEnumerable<Location> locations;
            // Incident reporting settings lists use the same fetch, check and return pattern as
            // the behaviour settings.
            locations = await _httpClient.HttpGet<IEnumerable<Location>>("/settings/locations");
            if (_httpClient.IsError)
            {
                OnIsError();
            }

            return locations;

        }

        public async Task<IEnumerable<Trigger>> GetTriggersAsync()
        {
            IEnumerable<Trigger> triggers;
            triggers = await _httpClient.HttpGet<IEnumerable<Trigger>>("/settings/triggers");
            if (_httpClient.IsError)
            {
                OnIsError();
            }

            return triggers;

        }
        public async Task<IEnumerable<Motive>> GetMotivesAsync()
        {
            IEnumerable<Motive> motives;
            motives = await _httpClient.HttpGet<IEnumerable<Motive>>("/settings/motives");
            if (_httpClient.IsError)
            {
                OnIsError();
            }

            return motives;
        }
        public async Task<IEnumerable<Models.IncidentReporting.Action>> GetActionsAsync()
        {
            IEnumerable<Models.IncidentReporting.Action> actions;
            actions = await _httpClient.HttpGet<IEnumerable<Models.IncidentReporting.Action>>("/settings/actions");
            if (_httpClient.IsError)
            {
                OnIsError();
            }

            return actions;

        }


        public async Task<IEnumerable<PhysicalRestraintDropdownItem>> GetPhysicalDropdownsAsync()
        {
            IEnumerable<PhysicalRestraintDropdownItem> items;
            items = await _httpClient.HttpGet<IEnumerable<PhysicalRestraintDropdownItem>>("/settings/physicaldropdowns");
            if (_httpClient.IsError)
            {
                OnIsError();
            }
            return items;
        }
        public async Task<bool> GetStepDownModeAsync()
        {
            bool isStepDownMode;
            // A plain bool is deserialised. When IsError is set, the returned value is whatever
            // HttpGet yields for bool, so the event is the reliable failure signal.
            isStepDownMode = await _httpClient.HttpGet<bool>("/settings/stepdownmode");
            if (_httpClient.IsError)
            {
                OnIsError();
            }

            return isStepDownMode;
        }

        public async Task<bool> GetIsConsolidateAllPupilEvents()
        {
            bool isConsolidateAllPupilEvents;
            // This is handled the same way as the step-down flag, as a single bool with an error
            // check.
            isConsolidateAllPupilEvents = await _httpClient.HttpGet<bool>("/settings/getisconsolidateallpupilevents");

            if (_httpClient.IsError)
            {
                OnIsError();
            }

            return isConsolidateAllPupilEvents;
        }

        public async Task DownloadIconsAsync()
        {
            // A null list means there is nothing to download, and the method returns before any
            // folder is created.
            IEnumerable<string> icons = await _httpClient.HttpGet<IEnumerable<string>>("/icons");
            if (icons == null)
            {
                return;
            }

            // Icons are stored in an "icons" folder under the current user's Pictures folder. The
            // folder is created on first use.
            var iconDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "icons");

            if (!Directory.Exists(iconDirectory))
            {
                Directory.CreateDirectory(iconDirectory);
            }

            // A separator is appended to the root so that the prefix check below matches only
            // paths inside this folder. Without it, a sibling folder such as "icons2" would also
            // pass the check.
            string iconRoot = Path.GetFullPath(iconDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

            foreach (string iconName in icons)
            {
                // Combining the name and resolving it to a full path collapses relative segments.
                // For example, "../x.png" resolves to Pictures\x.png, which does not start with
                // Pictures\icons\ and is skipped.
                string iconPath = Path.GetFullPath(Path.Combine(iconDirectory, iconName));
                if (!iconPath.StartsWith(iconRoot, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Only icons with no existing file are requested, so a file that already exists is
                // never refreshed.
                if (!File.Exists(iconPath))
                {
                    byte[] bytes = await _httpClient.HttpGetFile("/icons/downloadicon/" + iconName);
                    // A null or zero-length response writes nothing, so the icon is requested
                    // again on the next run.
                    if (bytes != null && bytes.Length > 0)
                    {
                        File.WriteAllBytes(iconPath, bytes);
                    }

                }
            }

        }

        #endregion
    }

}
