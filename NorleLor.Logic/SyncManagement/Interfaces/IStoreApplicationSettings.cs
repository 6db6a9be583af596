using System;
using System.Collections.Generic;
using NorleLor.Models.StandardModels;
using System.Threading.Tasks;
using Action = NorleLor.Models.IncidentReporting.Action;

namespace NorleLor.Logic.SyncManagement.Interfaces
{
    /// <summary>
    /// Writes the settings into the local database. The Action alias makes Action mean the incident
    /// reporting model; with using System alone it would bind to the System.Action delegate. The
    /// integrity checks compare against what is stored now, so run them before storing the new
    /// behaviours or detention groups. Run afterwards, they would find no difference and remove
    /// nothing. Each of the three bool setters stores one flag, and IGetApplicationSettings reads
    /// them back together as SchoolSetting. Incident settings are stored here, not through
    /// IStoreTeacherData.
    /// </summary>
    public interface IStoreApplicationSettings
    {
        /// <summary>
        /// Stores behaviour categories
        /// </summary>
        /// <returns></returns>
        Task StoreBehaviourCategoriesAsync(IEnumerable<BehaviourCategory> categories);

        /// <summary>
        /// Stores behaviours in the database
        /// </summary>
        /// <param name="behaviours">The behaviours to push</param>
        /// <returns></returns>
        Task StoreBehavioursAsync(IEnumerable<Behaviour> behaviours);

        /// <summary>
        /// Store class behaviours in the database
        /// </summary>
        /// <param name="classBehaviours"></param>
        /// <returns></returns>
        Task StoreClassBehavioursAsync(IEnumerable<ClassBehaviour> classBehaviours);

        /// <summary>
        /// Stores detention groups in the database
        /// </summary>
        /// <param name="detentionGroups"></param>
        /// <returns></returns>
        Task StoreDetentionGroupsAsync(IEnumerable<BehaviourDetentionGroup> detentionGroups);

        /// <summary>
        /// Stores te various incident settings in the database
        /// </summary>
        /// <param name="locations"></param>
        /// <param name="triggers"></param>
        /// <param name="motives"></param>
        /// <param name="actions"></param>
        /// <param name="dropdowns"></param>
        /// <returns></returns>
        Task StoreIncidentSettings(IEnumerable<Models.IncidentReporting.Location> locations,
                                   IEnumerable<Models.IncidentReporting.Trigger> triggers,
                                   IEnumerable<Models.IncidentReporting.Motive> motives,
                                   IEnumerable<Action> actions,
                                   IEnumerable<Models.IncidentReporting.PhysicalRestraintDropdownItem> dropdowns);

        /// <summary>
        /// Checks to see if any of the behaviours are different from those currently stored. If there are, remove all possible related data from database
        /// </summary>
        /// <returns></returns>
        Task CheckBehavioursIntegrity(IEnumerable<Behaviour> behaviours);

        /// <summary>
        /// Checks to see if any of the detention groups are different from those currently stored. If there are, remove all possible related data from database
        /// </summary>
        /// <returns></returns>
        Task CheckDetentionGroupIntegrity(IEnumerable<BehaviourDetentionGroup> groups);

        /// <summary>
        /// Stores the preferred way for BrariVan to step down out of teacher behaviours. If true, step downs are done sequentially, as expected. If false, things are handled as in earlier BrariVan versions.
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        Task StoreBehaviourStepDownModeAsync(bool mode);

        /// <summary>
        /// Stores whether or not the pupil events can be displayed in consolidated reports for all years. If true, then teachers can see other teacher's pupil events. If false, teachers can only see pupil events for their own association
        /// </summary>
        /// <param name="consolidate"></param>
        /// <returns></returns>
        Task StoreIsConsolidatePupilEventsAsync(bool consolidate);

        /// <summary>
        /// Stores whether the application window stays on top of the other windows
        /// </summary>
        /// <param name="onTop"></param>
        /// <returns></returns>
        Task StoreAlwaysOnTopAsync(bool onTop);
    }
}
