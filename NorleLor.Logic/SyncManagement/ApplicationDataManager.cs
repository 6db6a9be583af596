/*
 * Copies settings fetched from the server into the local database, using one repository per entity
 * type. Each repository is opened from RepositoryFactory and disposed when its method ends, and
 * the methods share no state. Most lists are written with a full replace: every local row is
 * deleted and committed, then the incoming rows are added and committed. Behaviours can instead be
 * reconciled by CheckBehavioursIntegrity, which deletes, adds and edits rows by Id and commits
 * once. SchoolSetting is treated as a single row: each setter edits the first row or creates one,
 * and the getter falls back to an unsaved default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NorleLor.Logic.SyncManagement.Interfaces;
using NorleLor.Models.StandardModels;
using NorleLor.Models.IncidentReporting;
using NorleLor.Repository;
using NorleLor.Repository.Interfaces;
using Action = NorleLor.Models.IncidentReporting.Action;



namespace NorleLor.Logic.SyncManagement
{
    /// <summary>
    /// This butt-ugly concrete class takes the models from the cloud API and stores them in the local database
    /// </summary>
    public class ApplicationDataManager : IStoreApplicationSettings, IGetApplicationSettings
    {
        /// <summary>
        /// Store the gloabl behaviour cateogries
        /// </summary>
        public async Task StoreBehaviourCategoriesAsync(IEnumerable<BehaviourCategory> categories)
        {
            // Full replace. The delete and the add are committed separately, so if the second
            // commit throws, the table is left empty rather than holding the old list.
            using (var repo = new RepositoryFactory<BehaviourCategory>().GetRepository())
            {
                var localCats = await repo.AllAsync();

                // The delete and its commit run only when rows are already stored.
                if (localCats.Any())
                {
                    repo.DeleteRange(localCats);
                    await repo.CommitChangesAsync();
                }

                // A null or empty incoming list still clears the table, so an empty server
                // response leaves no categories stored locally.
                if (categories != null && categories.Any())
                {
                    repo.AddAll(categories);
                    await repo.CommitChangesAsync();
                }              
            }
        }
        /// <summary>
        /// Store the global list of behaviours 
        /// </summary>
        public async Task StoreBehavioursAsync(IEnumerable<Behaviour> behaviours)
        {
            // Same delete-then-add replace as StoreBehaviourCategoriesAsync.
            // CheckBehavioursIntegrity below reconciles this same table row by row instead.
            using (var repo = new RepositoryFactory<Behaviour>().GetRepository())
            {
                var localBehaviours = await repo.AllAsync();

                if (localBehaviours.Any())
                {
                    repo.DeleteRange(localBehaviours);
                    await repo.CommitChangesAsync();
                }

                if (behaviours != null && behaviours.Any())
                {
                    repo.AddAll(behaviours);
                    await repo.CommitChangesAsync();
                }
            }
        }
        /// <summary>
        /// Store the special behaviours mapped to specific classes
        /// </summary>
        public async Task StoreClassBehavioursAsync(IEnumerable<ClassBehaviour> classBehaviours)
        {
            // Replaces every class behaviour row. Null or empty input leaves the table empty.
            using (var repo = new RepositoryFactory<ClassBehaviour>().GetRepository())
            {
                var localClassBehaviours = await repo.AllAsync();

                if (localClassBehaviours.Any())
                {
                    repo.DeleteRange(localClassBehaviours);
                    await repo.CommitChangesAsync();
                }

                if (classBehaviours != null && classBehaviours.Any())
                {
                    repo.AddAll(classBehaviours);
                    await repo.CommitChangesAsync();
                }
            }
        }
        /// <summary>
        /// Store the settings about detention behaviours and groupings
        /// </summary>
        public async Task StoreDetentionGroupsAsync(IEnumerable<BehaviourDetentionGroup> detentionGroups)
        {
            // Same effect as CheckDetentionGroupIntegrity: both fully replace the
            // BehaviourDetentionGroup table.
            using (var repo = new RepositoryFactory<BehaviourDetentionGroup>().GetRepository())
            {
                var localGroups = await repo.AllAsync();

                if (localGroups.Any())
                {
                    repo.DeleteRange(localGroups);
                    await repo.CommitChangesAsync();
                }

                if (detentionGroups != null && detentionGroups.Any())
                {
                    repo.AddAll(detentionGroups);
                    await repo.CommitChangesAsync();
                }
            }
        }
        /// <summary>
        /// Update the behaviour table based on the latest server checks
        /// </summary>
        public async Task CheckBehavioursIntegrity(IEnumerable<Behaviour> behaviours)
        {
            
            // An empty list returns without touching the table, whereas the Store methods would
            // clear it. A null list throws ArgumentNullException from Any().
            if (behaviours.Any())
            {
                // in case there are changes
                using (var repo = new RepositoryFactory<Behaviour>().GetRepository())
                {
                    // Set by any delete, add or field update. This lets all three kinds of change
                    // be saved in one commit at the end, and nothing is committed when the local
                    // rows already match.
                    bool hasChanges = false;

                    var localBehaviours = await repo.AllAsync();
                    
                    // Example: with server Ids {1,2,3} and local Ids {2,3,4}, row 4 is deleted,
                    // row 1 is added, and rows 2 and 3 go on to the field comparison.
                    var behaviourIds = behaviours.Select(b => b.Id);
                    // get the ones that need to be removed after a synch, meaning they are no longer valid.
                    var deleteBehaviours = localBehaviours.Where(b => !behaviourIds.Contains(b.Id));
                    if (deleteBehaviours != null && deleteBehaviours.Any())
                    {
                        // Deletions are only staged here. Nothing is saved until the single commit
                        // at the end.
                        repo.DeleteRange(deleteBehaviours);
                        hasChanges = true;
                    }

                    // get the ones that are new
                    var existingBehaviourIds = localBehaviours.Select(b => b.Id);
                    // Matching is by Id only. An incoming behaviour whose Id is already stored is
                    // never added again, even if its fields differ; those differences are handled
                    // by the comparison loop.
                    var newBehaviours = behaviours.Where(b => !existingBehaviourIds.Contains(b.Id));
                    if (newBehaviours != null && newBehaviours.Any())
                    {
                        repo.AddAll(newBehaviours);

                        

                        if(!hasChanges)
                        {
                            hasChanges = true;
                        }
                    }

                    // update any field that is different
                    List<Behaviour> updateBehaviours = new List<Behaviour>();

                    // Loops over every incoming behaviour. Ones just added find no match in
                    // localBehaviours and are skipped.
                    foreach(var behaviour in behaviours)
                    {
                        // If the incoming list holds the same Id twice, the same stored row is
                        // compared twice. The later entry's values are left on the row, and the
                        // row can be queued in updateBehaviours twice.
                        var existingBehaviour = localBehaviours.FirstOrDefault(b => b.Id == behaviour.Id);
                        if (existingBehaviour != null)
                        {
                           
                            bool needsUpdating = false;

                            // Seven fields are compared and copied onto the stored entity:
                            // category, name, order, icon, points, detention flag and true-colour
                            // flag. Any other property that differs on the server is not carried
                            // over by this method.
                            if (behaviour.BehaviourCategoryId != existingBehaviour.BehaviourCategoryId)
                            {
                                existingBehaviour.BehaviourCategoryId = behaviour.BehaviourCategoryId;

                                if(!needsUpdating)
                                {
                                    needsUpdating = true;
                                }

                            }

                            if (behaviour.Name != existingBehaviour.Name)
                            {
                                existingBehaviour.Name = behaviour.Name;

                                if (!needsUpdating)
                                {
                                    needsUpdating = true;
                                }
                                    
                            }

                            if (behaviour.Order != existingBehaviour.Order)
                            {
                                existingBehaviour.Order = behaviour.Order;

                                if (!needsUpdating)
                                {
                                    needsUpdating = true;
                                }
                                    
                            }


                            if (behaviour.Icon != existingBehaviour.Icon)
                            {
                                existingBehaviour.Icon = behaviour.Icon;

                                if (!needsUpdating)
                                {
                                    needsUpdating = true;
                                }
                            }

                            if (behaviour.Points != existingBehaviour.Points)
                            {
                                existingBehaviour.Points = behaviour.Points;

                                if (!needsUpdating)
                                {
                                    needsUpdating = true;
                                }
                            }

                            if (behaviour.IsDetention != existingBehaviour.IsDetention)
                            {
                                existingBehaviour.IsDetention = behaviour.IsDetention;

                                if (!needsUpdating)
                                {
                                    needsUpdating = true;
                                }
                            }

                            if (behaviour.ShowTrueColour != existingBehaviour.ShowTrueColour)
                            {
                                existingBehaviour.ShowTrueColour = behaviour.ShowTrueColour;

                                if (!needsUpdating)
                                {
                                    needsUpdating = true;
                                }
                            }

                            

                            // Only rows with at least one changed field are queued, so unchanged
                            // rows are not written.
                            if(needsUpdating)
                            {
                                if(!hasChanges)
                                {
                                    hasChanges = true;
                                }

                                updateBehaviours.Add(existingBehaviour);
                            }
                        }
                    }


                    // The edits were made on entities loaded from this same repository, then
                    // handed to UpdateRange before the commit.
                    if (updateBehaviours.Any())
                    {
                        repo.UpdateRange(updateBehaviours);
                    }
                    

                    // Staged deletes, adds and updates are all saved here together.
                    if (hasChanges)
                    {
                        await repo.CommitChangesAsync();
                    }
                }
            }
        }
        /// <summary>
        /// Replace the stored detention groups with the latest server list
        /// </summary>
        public async Task CheckDetentionGroupIntegrity(IEnumerable<BehaviourDetentionGroup> groups)
        {
            // Despite the Check name, this is a full replace with the same effect as
            // StoreDetentionGroupsAsync.
            using (var repo = new RepositoryFactory<BehaviourDetentionGroup>().GetRepository())
            {
                var localGroups = await repo.AllAsync();

                if (localGroups.Any())
                {
                    repo.DeleteRange(localGroups);
                    await repo.CommitChangesAsync();
                }

                if (groups != null && groups.Any())
                {
                    repo.AddAll(groups);
                    await repo.CommitChangesAsync();
                }
            }
        }

        /// <summary>
        /// Replaces five incident-reporting lookup tables in sequence: locations, triggers,
        /// motives, actions, then physical-restraint dropdowns. Each helper opens its own
        /// repository and commits on its own, so if a later one throws, the earlier tables are
        /// already replaced.
        /// </summary>
        public async Task StoreIncidentSettings(IEnumerable<Location> locations, IEnumerable<Trigger> triggers,
                                                   IEnumerable<Motive> motives, IEnumerable<Action> actions, 
                                                   IEnumerable<PhysicalRestraintDropdownItem> dropdowns)
        {
            await AddLocations(locations);

            await AddTriggers(triggers);

            await AddMotives(motives);

            await AddActions(actions);

            await AddPhysicalReportDropdowns(dropdowns);

        }


        #region INCIDENT REPORTING SETUP
        /// <summary>
        /// Each private helper uses the same delete-commit then add-commit replace as the public
        /// Store methods. A null or empty list leaves its table empty.
        /// </summary>
        private static async Task AddLocations(IEnumerable<Location> locations)
        {
            using (var repo = new RepositoryFactory<Location>().GetRepository())
            {
                var localLocations = await repo.AllAsync();

                if (localLocations.Any())
                {
                    repo.DeleteRange(localLocations);
                    await repo.CommitChangesAsync();
                }

                if (locations != null && locations.Any())
                {
                    repo.AddAll(locations);
                    await repo.CommitChangesAsync();
                }
            }
        }

        private static async Task AddTriggers(IEnumerable<Trigger> triggers)
        {
            using (var repo = new RepositoryFactory<Trigger>().GetRepository())
            {
                var localTriggers = await repo.AllAsync();

                if (localTriggers.Any())
                {
                    repo.DeleteRange(localTriggers);
                    await repo.CommitChangesAsync();
                }

                if (triggers != null && triggers.Any())
                {
                    repo.AddAll(triggers);
                    await repo.CommitChangesAsync();
                }
            }
        }

        private static async Task AddMotives(IEnumerable<Motive> motives)
        {
            using (var repo = new RepositoryFactory<Motive>().GetRepository())
            {
                var localMotive = await repo.AllAsync();

                if (localMotive.Any())
                {
                    repo.DeleteRange(localMotive);
                    await repo.CommitChangesAsync();
                }

                if (motives != null && motives.Any())
                {
                    repo.AddAll(motives);
                    await repo.CommitChangesAsync();
                }
            }
        }

        private static async Task AddActions(IEnumerable<Action> actions)
        {
            using (var repo = new RepositoryFactory<Action>().GetRepository())
            {
                var localActions = await repo.AllAsync();

                if (localActions.Any())
                {
                    repo.DeleteRange(localActions);
                    await repo.CommitChangesAsync();
                }

                if (actions != null && actions.Any())
                {
                    repo.AddAll(actions);
                    await repo.CommitChangesAsync();
                }
            }
        }

        /// <summary>
        /// The physical-restraint dropdown items are replaced as a whole set, like the other lookup
        /// tables.
        /// </summary>
        private static async Task AddPhysicalReportDropdowns(IEnumerable<PhysicalRestraintDropdownItem> dropdowns)
        {
            using (var repo = new RepositoryFactory<PhysicalRestraintDropdownItem>().GetRepository())
            {
                var localdropdowns = await repo.AllAsync();

                if (localdropdowns.Any())
                {
                    repo.DeleteRange(localdropdowns);
                    await repo.CommitChangesAsync();
                }

                if (dropdowns != null && dropdowns.Any())
                {
                    repo.AddAll(dropdowns);
                    await repo.CommitChangesAsync();
                }
            }
        }

        #endregion

        /// <summary>
        /// SchoolSetting is kept as one row: the first row found is edited, or a new one is
        /// created. A row created here has only IsDisableBehaviourStepDown set, and every other
        /// field keeps its default.
        /// </summary>
        public async Task StoreBehaviourStepDownModeAsync(bool mode)
        {
            using (var repo = new RepositoryFactory<SchoolSetting>().GetRepository())
            {
                var record = await repo.AllAsync();
                if (!record.Any())
                {
                    repo.Add(new SchoolSetting() { IsDisableBehaviourStepDown = mode });
                }
                else
                {
                    // If more than one row exists, only the first one returned is changed.
                    // GetSchoolSettingAsync reads that same first row.
                    var setting = record.First();
                    setting.IsDisableBehaviourStepDown = mode;
                    repo.Update(setting);
                    
                }

                // One commit covers either the insert or the update.
                await repo.CommitChangesAsync();

            }

        }
        /// <summary>
        /// Same single-row upsert as StoreBehaviourStepDownModeAsync, applied to
        /// IsConsolidateAllPupilEvents.
        /// </summary>
        public async Task StoreIsConsolidatePupilEventsAsync(bool consolidate)
        {
            using (var repo = new RepositoryFactory<SchoolSetting>().GetRepository())
            {
                var record = await repo.AllAsync();
                if (!record.Any())
                {
                    repo.Add(new SchoolSetting() { IsConsolidateAllPupilEvents = consolidate });
                }
                else
                {
                    var setting = record.First();
                    setting.IsConsolidateAllPupilEvents = consolidate;
                    repo.Update(setting);

                }

                await repo.CommitChangesAsync();

            }

        }

        /// <summary>
        /// Same single-row upsert, applied to AlwaysOnTop.
        /// </summary>
        public async Task StoreAlwaysOnTopAsync(bool onTop)
        {
            using (var repo = new RepositoryFactory<SchoolSetting>().GetRepository())
            {
                var record = await repo.AllAsync();
                if (!record.Any())
                {
                    repo.Add(new SchoolSetting() { AlwaysOnTop = onTop });
                }
                else
                {
                    var setting = record.First();
                    setting.AlwaysOnTop = onTop;
                    repo.Update(setting);
                }

                await repo.CommitChangesAsync();
            }
        }

        public async Task<SchoolSetting> GetSchoolSettingAsync()
        {
            using (var repo = new RepositoryFactory<SchoolSetting>().GetRepository())
            {
                var record = await repo.AllAsync();
                // With no stored row, a new default SchoolSetting is returned but not saved.
                // Callers always get a non-null object while the table stays empty.
                return record.FirstOrDefault() ?? new SchoolSetting();
            }
        }

    }
}
