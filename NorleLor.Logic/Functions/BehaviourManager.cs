/*
 * Records and reverses classroom behaviour and detentions for students, and seeds the default
 * behaviour catalogue. Each action writes an Event row first. It then writes per-student
 * AppliedBehaviour or AppliedDetention rows that point at that event and adjusts Student rows
 * (State, Points, IsStar, AppliedBehaviourId). Most actions also add a RecentLoggedEvent row, some
 * only when the authentication service reports a true application status. UndoLastEventAsync
 * removes those rows again for one event id, children before the Event itself. Every step opens
 * its own repository and commits on its own, so steps already committed stay written if a later
 * step throws.
 */
namespace NorleLor.Logic.Functions
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Models.IncidentReporting;
    using Models.StandardModels;
    using Repository;
    using Repository.Interfaces;
    using SpecialEvents;
    using RemoteSignin.Interfaces;
    using IncidentReporting.Interfaces;
    using Interfaces;

    /// <summary>
    /// Handles all management of behaviour.
    /// </summary>
    public class BehaviourManager : IGetBehaviourCategories, IGetBehaviours, ISetupBehaviours, ISetStudentBehaviour, IEditBehaviour
    {
        /// <summary>
        /// GetApplicationStatus on this service decides whether colour and behaviour changes also
        /// add a RecentLoggedEvent row and raise incident reports, and whether detentions may be
        /// set at all.
        /// </summary>
        private IAuthenticate _authenticate;
        /// <summary>
        /// Called only from SetStudentBehaviourAsync, once per student, when the category's Order
        /// is 3 and the application status is true.
        /// </summary>
        private ICreateIncidentReport _createIncident;
        private ICalculateStudentState _studentStateManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="BehaviourManager"/> class.
        /// </summary>
        /// <param name="authenticate">Handles the authentication for the application</param>
        /// <param name="studentStateManager">Handles the calculation of a students state</param>
        /// <param name="createIncident">Handles the creation of incident reports</param>
        public BehaviourManager(IAuthenticate authenticate, ICalculateStudentState studentStateManager, ICreateIncidentReport createIncident)
        {
            // Only stores the services; no repository is opened until a method runs.
            _authenticate = authenticate;
            _studentStateManager = studentStateManager;
            _createIncident = createIncident;
        }

        /// <summary>
        /// Gets all the behaviours.
        /// </summary>
        /// <param name="categoryId">Will only return behaviours with this category id</param>
        /// <param name="cohortId">Will only return behaviours with this cohort id</param>
        /// <returns>A task representing whether the async operation has been completed</returns>
        public async Task<IEnumerable<Behaviour>> GetActiveBehavioursAsync(Guid categoryId, int cohortId)
        {
            // Filled inside the first repository block and read in the second, so it is declared
            // outside both using blocks.
            IEnumerable<Guid> behaviourIds;

            // An empty category id returns an empty array without any repository call.
            if (categoryId == Guid.Empty)
            {
                return new Behaviour[0];
            }

            using (IRepository<ClassBehaviour> repo = new RepositoryFactory<ClassBehaviour>().GetRepository())
            {
                // These rows link a cohort to the behaviours it may use; a cohort with no rows
                // here gives an empty result even when the category has active behaviours.
                IEnumerable<ClassBehaviour> classBehaviours = await repo.FindAllAsync(r => r.CohortId == cohortId);

                // Several ClassBehaviour rows can name the same behaviour, so Distinct keeps each
                // id once.
                behaviourIds = classBehaviours.Select(c => c.BehaviourId).Distinct();
            }

            using (IRepository<Behaviour> repo = new RepositoryFactory<Behaviour>().GetRepository())
            {
                await repo.AllAsync();

                // The category and IsActive filter goes to FindAllAsync, and the cohort filter is
                // applied afterwards with Where. Example: if the category holds active behaviours
                // X and Y but the cohort links only Y, just Y is returned.
                return (await repo.FindAllAsync(b => b.BehaviourCategoryId == categoryId && b.IsActive)).Where(b => behaviourIds.Contains(b.Id));
            }
        }

        /// <summary>
        /// Gets the behaviours by category.
        /// </summary>
        /// <param name="categoryId">Will only return behaviours with this category id</param>
        /// <returns>A task representing whether the async operation has been completed</returns>
        public async Task<IEnumerable<Behaviour>> GetBehavioursAsync(Guid categoryId)
        {
            // Unlike GetActiveBehavioursAsync, this returns inactive behaviours too and ignores
            // cohorts; an empty id gives an empty array.
            if (categoryId == Guid.Empty)
            {
                return new Behaviour[0];
            }

            using (IRepository<Behaviour> repo = new RepositoryFactory<Behaviour>().GetRepository())
            {
                return await repo.FindAllAsync(b => b.BehaviourCategoryId == categoryId);
            }
        }

        /// <summary>
        /// Gets all the detention groups.
        /// </summary>
        /// <param name="behaviourId">Id of the behaviour</param>
        /// <returns>A task representing whether the async operation has been completed</returns>
        public async Task<IEnumerable<BehaviourDetentionGroup>> GetDetentionGroupsAsync(Guid behaviourId)
        {
            using (IRepository<BehaviourDetentionGroup> repo = new RepositoryFactory<BehaviourDetentionGroup>().GetRepository())
            {
                return await repo.AllAsync();
            }
        }

        /// <summary>
        /// Gets the categories.
        /// </summary>
        /// <returns>A task representing whether the async operation has been completed</returns>
        public async Task<IEnumerable<BehaviourCategory>> GetCategoriesAsync()
        {
            // Every category, including the seeded ones whose Order becomes a student's State in
            // SetStudentBehaviourAsync.
            using (IRepository<BehaviourCategory> repo = new RepositoryFactory<BehaviourCategory>().GetRepository())
            {
                return await repo.AllAsync();
            }
        }

        /// <summary>
        /// Clears the colour behaviour for a student.
        /// </summary>
        /// <param name="studentId">Id of the student</param>
        /// <param name="classId">Id of the class</param>
        /// <returns>A task representing whether the async operation has been completed</returns>
        public async Task<Event> ClearStudentColourBehaviourAsync(Guid studentId, Guid classId)
        {
            // Either empty id returns null before anything is written.
            if (studentId == Guid.Empty)
            {
                return null;
            }

            if (classId == Guid.Empty)
            {
                return null;
            }

            // The id is assigned here so the applied behaviour and recent-event rows below can
            // refer to it.
            Event e = new Event
            {
                Id = Guid.NewGuid(),
                Time = DateTime.UtcNow,
                ClassId = classId
            };

            // Committed before the applied row, so the row's EventId names a stored event.
            using (IRepository<Event> repo = new RepositoryFactory<Event>().GetRepository())
            {
                repo.Add(e);
                await repo.CommitChangesAsync();
            }

            using (IRepository<AppliedBehaviour> repo = new RepositoryFactory<AppliedBehaviour>().GetRepository())
            {
                // The first entry of SpecialEventIds.Ids is stored as the behaviour id of this
                // record, so UndoLastEventAsync can still find and delete it by EventId.
                AppliedBehaviour ap = new AppliedBehaviour
                {
                    StudentId = studentId,
                    BehaviourId = SpecialEventIds.Ids[0],
                    EventId = e.Id
                };

                repo.Add(ap);
                await repo.CommitChangesAsync();
            }

            using (IRepository<Student> repo = new RepositoryFactory<Student>().GetRepository())
            {
                // Only State and AppliedBehaviourId are reset; Points and IsStar keep their
                // values, unlike ClearStudentBehaviourAsync.
                Student student = await repo.FindAsync(s => s.Id == studentId);
                student.State = 0;
                student.AppliedBehaviourId = Guid.Empty;

                repo.Update(student);
                await repo.CommitChangesAsync();
            }

            // The recent-event row is written only when GetApplicationStatus returns true;
            // otherwise the event, applied row and student change still stay committed.
            if (_authenticate.GetApplicationStatus())
            {
                using (IRepository<RecentLoggedEvent> repo = new RepositoryFactory<RecentLoggedEvent>().GetRepository())
                {
                    repo.Add(new RecentLoggedEvent { EventId = e.Id });
                    await repo.CommitChangesAsync();
                }
            }

            return e;
        }

        /// <summary>
        /// Clears the colour behaviour for students.
        /// </summary>
        /// <param name="studentIds">Ids of the student</param>
        /// <param name="classId">Id of the class</param>
        /// <returns>A task representing whether the async operation has been completed</returns>
        public async Task<Event> ClearStudentColourBehaviourAsync(Guid[] studentIds, Guid classId)
        {
            // A null or empty array returns null, as does an empty class id, both before any
            // write.
            if (studentIds == null || !studentIds.Any())
            {
                return null;
            }

            if (classId == Guid.Empty)
            {
                return null;
            }

            // Same sequence as the single-student overload, with one event shared by every student
            // in the array.
            Event e = new Event
            {
                Id = Guid.NewGuid(),
                Time = DateTime.UtcNow,
                ClassId = classId
            };

            using (IRepository<Event> repo = new RepositoryFactory<Event>().GetRepository())
            {
                repo.Add(e);
                await repo.CommitChangesAsync();
            }

            using (IRepository<AppliedBehaviour> repo = new RepositoryFactory<AppliedBehaviour>().GetRepository())
            {
                // One AppliedBehaviour per entry in studentIds, so a repeated id gives repeated
                // rows tied to the same event.
                List<AppliedBehaviour> behaviours = new List<AppliedBehaviour>(studentIds.Length);
                foreach (Guid id in studentIds)
                {
                    AppliedBehaviour ap = new AppliedBehaviour
                    {
                        StudentId = id,
                        BehaviourId = SpecialEventIds.Ids[0],
                        EventId = e.Id
                    };

                    behaviours.Add(ap);
                }

                repo.AddAll(behaviours);
                await repo.CommitChangesAsync();
            }

            using (IRepository<Student> repo = new RepositoryFactory<Student>().GetRepository())
            {
                // Students are loaded as one set matching any id in studentIds; ids with no
                // Student row are simply not updated, although their applied rows were already
                // committed.
                IEnumerable<Student> students = await repo.FindAllAsync(s => studentIds.Any(id => s.Id == id));
                foreach (Student student in students)
                {
                    student.State = 0;
                    student.AppliedBehaviourId = Guid.Empty;
                }

                repo.UpdateRange(students);
                await repo.CommitChangesAsync();
            }

            if (_authenticate.GetApplicationStatus())
            {
                using (IRepository<RecentLoggedEvent> repo = new RepositoryFactory<RecentLoggedEvent>().GetRepository())
                {
                    repo.Add(new RecentLoggedEvent { EventId = e.Id });
                    await repo.CommitChangesAsync();
                }
            }

            return e;
        }

        /// <summary>
        /// Sets the behaviour for a certain student.
        /// </summary>
        /// <param name="studentIds">Ids of the students</param>
        /// <param name="behaviour">Behaviour that has been applied</param>
        /// <param name="classId">Id of the class</param>
        /// <param name="category">Category of the behaviour</param>
        /// <param name="teacherId">The id of the teacher applying the behaviour</param>
        /// <returns>A task representing whether the async operation has been completed</returns>
        public async Task<Event> SetStudentBehaviourAsync(Guid[] studentIds, Behaviour behaviour, Guid classId, BehaviourCategory category, string teacherId = "")
        {
            // An empty array returns null; the remaining argument checks follow, all before any
            // write.
            if (!studentIds.Any())
            {
                return null;
            }

            if (behaviour == null || category == null || classId == Guid.Empty)
            {
                return null;
            }

            // TeacherId starts as Guid.Empty and is replaced by the parsed teacherId before the
            // event is saved.
            Event evnt = new Event
            {
                Time = DateTime.UtcNow,
                ClassId = classId,
                TeacherId = Guid.Empty
            };

            bool isDisableBehaviourStepDown = false;

            // The first SchoolSetting row, if any, decides whether a negative behaviour's id is
            // stored on the student; with no rows the flag stays false.
            using (IRepository<SchoolSetting> repo = new RepositoryFactory<SchoolSetting>().GetRepository())
            {
                IEnumerable<SchoolSetting> setting = await repo.AllAsync();

                if (setting.Any())
                {
                    isDisableBehaviourStepDown = setting.First().IsDisableBehaviourStepDown;
                }
                else
                {
                    isDisableBehaviourStepDown = false;
                }
            }

            using (IRepository<Event> repo = new RepositoryFactory<Event>().GetRepository())
            {
                // teacherId must be in the hyphenated "D" form
                // xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx; the default empty string fails, and the
                // method returns null before the event or any other row is written.
                if (!Guid.TryParseExact(teacherId, "D", out Guid teacher))
                {
                    return null;
                }

                evnt.TeacherId = teacher;
                repo.Add(evnt);
                await repo.CommitChangesAsync();
            }

            // Declared outside the using block because the incident report step near the end looks
            // up each student's row in it.
            List<AppliedBehaviour> appliedBehaviours = new List<AppliedBehaviour>();

            using (IRepository<AppliedBehaviour> repo = new RepositoryFactory<AppliedBehaviour>().GetRepository())
            {
                // Rows are added for every id, including students later skipped because they are
                // marked for delete.
                foreach (Guid id in studentIds)
                {
                    appliedBehaviours.Add(new AppliedBehaviour
                    {
                        StudentId = id,
                        BehaviourId = behaviour.Id,
                        EventId = evnt.Id
                    });
                }

                repo.AddAll(appliedBehaviours);
                await repo.CommitChangesAsync();
            }

            using (IRepository<Student> repo = new RepositoryFactory<Student>().GetRepository())
            {
                List<Student> students = new List<Student>();

                foreach (Guid id in studentIds)
                {
                    // Each student is fetched by its own query, awaited one at a time.
                    Student student = await repo.FindAsync(s => s.Id == id);

                    // Students marked for delete keep their applied row but get no change to
                    // State, Points or IsStar, and are left out of the update.
                    if (student.IsMarkedForDelete)
                    {
                        continue;
                    }

                    // A behaviour whose id is in SpecialBehaviourIds.Ids, such as the seeded
                    // Exceed Expectations, sets the star; a behaviour from a non-positive category
                    // clears it.
                    if (SpecialBehaviourIds.Ids.Contains(behaviour.Id))
                    {
                        student.IsStar = true;
                    }
                    else if (!category.IsPositive && student.IsStar)
                    {
                        student.IsStar = false;
                    }

                    // A negative category sets State to its Order rather than stepping it. With
                    // the seeded categories, Oranges give 1, Yellows 2 and Reds 3, so a Yellow
                    // after a Red moves State from 3 to 2. Points are not touched on this path.
                    if (!category.IsPositive)
                    {
                        student.State = category.Order;
                        students.Add(student);

                        // With step-down disabled, the student also keeps this behaviour's id,
                        // which UndoLastEventAsync clears again.
                        if (isDisableBehaviourStepDown)
                        {
                            student.AppliedBehaviourId = behaviour.Id;
                        }

                        continue;
                    }

                    // Positive path: Points rise by the behaviour's Points, e.g. 1 for a seeded
                    // green behaviour and 10 for Exceed Expectations.
                    student.Points += behaviour.Points;

                    // An ordinary positive behaviour steps State down by one and does not go below
                    // 0 here; a special one resets it to 0. Example: State 3 becomes 2 after
                    // Working hard, but 0 after Exceed Expectations. This runs whatever the
                    // step-down setting is.
                    if (student.State > 0 && !SpecialBehaviourIds.Ids.Contains(behaviour.Id))
                    {
                        student.State--;
                    }
                    else if (student.State > 0 && SpecialBehaviourIds.Ids.Contains(behaviour.Id))
                    {
                        student.State = 0;
                    }

                    students.Add(student);
                }

                repo.UpdateRange(students);
                await repo.CommitChangesAsync();
            }

            if (_authenticate.GetApplicationStatus())
            {
                // Order 3 is the seeded Reds category. One incident report is created per student,
                // passing that student's applied row id and the ids of the other students in the
                // same event; for students A, B and C, A's report lists B and C.
                if (category.Order == 3)
                {
                    foreach (Guid pupilId in studentIds)
                    {
                        // FirstOrDefault picks this student's row from appliedBehaviours; with a
                        // repeated student id the first row is used.
                        AppliedBehaviour firstBehaviour = appliedBehaviours.FirstOrDefault(a => a.StudentId == pupilId);
                        IEnumerable<Guid> otherStudents = studentIds.Where(s => s != pupilId);
                        await _createIncident.CreateIncidentReportAsync(firstBehaviour.Id, pupilId, otherStudents, evnt.TeacherId);
                    }
                }

                using (IRepository<RecentLoggedEvent> repo = new RepositoryFactory<RecentLoggedEvent>().GetRepository())
                {
                    repo.Add(new RecentLoggedEvent { EventId = evnt.Id });
                    await repo.CommitChangesAsync();
                }
            }

            return evnt;
        }

        /// <summary>
        /// Sets the detention for a student.
        /// </summary>
        /// <param name="studentIds">Ids of the students</param>
        /// <param name="detentionGroup">Group that the student has been assigned to</param>
        /// <param name="behaviour">Behaviour that resulted in the detention</param>
        /// <param name="classId">Id of the class</param>
        /// <param name="teacherId">The id of the teacher applying the behaviour</param>
        /// <param name="selectedDay">Day the detention is set for</param>
        /// <param name="isLunchOrAfternoon">Whether the detention is lunch or an after school detention</param>
        /// <returns>A task representing whether the async operation has been completed</returns>
        public async Task<Event> SetStudentDetentionAsync(Guid[] studentIds, BehaviourDetentionGroup detentionGroup, Behaviour behaviour, Guid classId, string teacherId = "", DateTime selectedDay = new DateTime(), bool isLunchOrAfternoon = false)
        {
            // Detentions are set only when GetApplicationStatus returns true; otherwise null is
            // returned and nothing is written.
            if (!_authenticate.GetApplicationStatus())
            {
                return null;
            }

            if (!studentIds.Any())
            {
                return null;
            }

            // An empty teacherId fails here; a non-empty one not in the "D" Guid form fails at
            // TryParseExact below, still before any write.
            if (behaviour == null || detentionGroup == null || classId == Guid.Empty || string.IsNullOrEmpty(teacherId))
            {
                return null;
            }

            // IsDetention is set on this event, while the behaviour and clear methods leave it
            // unset.
            Event newEvent = new Event
            {
                Time = DateTime.UtcNow,
                ClassId = classId,
                TeacherId = Guid.Empty,
                IsDetention = true
            };

            using (IRepository<Event> repo = new RepositoryFactory<Event>().GetRepository())
            {
                if (!Guid.TryParseExact(teacherId, "D", out Guid teacher))
                {
                    return null;
                }

                newEvent.TeacherId = teacher;
                repo.Add(newEvent);
                await repo.CommitChangesAsync();
            }

            // Add detention info for the already created event
            using (IRepository<AppliedDetention> repo = new RepositoryFactory<AppliedDetention>().GetRepository())
            {
                // Select is deferred, so the rows are built when AddAll enumerates the sequence,
                // after the event has been committed.
                IEnumerable<AppliedDetention> detentions = studentIds.Select(id =>
                {
                    // Groups without the lunch/afternoon choice get neither flag. For groups with
                    // it, isLunchOrAfternoon false sets IsLunch and true sets IsAfternoon, so
                    // exactly one of the two is set.
                    if (!detentionGroup.IsLunchAfternoonSelection)
                    {
                        // selectedDay defaults to new DateTime(), which is DateTime.MinValue, and
                        // is stored unchanged in both branches.
                        return new AppliedDetention
                        {
                            StudentId = id,
                            DetentionGroupId = detentionGroup.Id,
                            EventId = newEvent.Id,
                            SelectedDate = selectedDay
                        };
                    }

                    AppliedDetention d = new AppliedDetention
                    {
                        StudentId = id,
                        DetentionGroupId = detentionGroup.Id,
                        EventId = newEvent.Id,
                        SelectedDate = selectedDay
                    };

                    if (!isLunchOrAfternoon)
                    {
                        d.IsLunch = true;
                    }
                    else
                    {
                        d.IsAfternoon = true;
                    }

                    return d;
                });

                repo.AddAll(detentions);
                await repo.CommitChangesAsync();
            }

            // No second status check is needed here, because the method already returned null when
            // the status was false.
            using (IRepository<RecentLoggedEvent> eventRepo = new RepositoryFactory<RecentLoggedEvent>().GetRepository())
            {
                eventRepo.Add(new RecentLoggedEvent { EventId = newEvent.Id });
                await eventRepo.CommitChangesAsync();
            }

            return newEvent;
        }

        /// <summary>
        /// Sets the standard detention for a student.
        /// </summary>
        /// <param name="studentIds">Ids of the students</param>
        /// <param name="behaviour">Behaviour that resulted in the detention</param>
        /// <param name="classId">Id of the class</param>
        /// <param name="teacherId">The id of the teacher applying the behaviour</param>
        /// <returns>A task representing whether the async operation has been completed</returns>
        public async Task<Event> SetStudentStandardDetentionAsync(Guid[] studentIds, Behaviour behaviour, Guid classId, string teacherId = "")
        {
            // Same gate as SetStudentDetentionAsync: nothing is written when the application
            // status is false.
            if (!_authenticate.GetApplicationStatus())
            {
                return null;
            }

            if (!studentIds.Any())
            {
                return null;
            }

            if (behaviour == null || classId == Guid.Empty || string.IsNullOrEmpty(teacherId))
            {
                return null;
            }

            Event newEvent = new Event
            {
                Time = DateTime.UtcNow,
                ClassId = classId,
                TeacherId = Guid.Empty,
                IsDetention = true
            };

            using (IRepository<Event> repo = new RepositoryFactory<Event>().GetRepository())
            {
                // Same "D" form parsing as the other methods; a failed parse returns null before
                // the event is saved.
                if (!Guid.TryParseExact(teacherId, "D", out Guid teacher))
                {
                    return null;
                }

                newEvent.TeacherId = teacher;
                repo.Add(newEvent);
                await repo.CommitChangesAsync();
            }

            // Add detention info for the already created event
            using (IRepository<AppliedDetention> repo = new RepositoryFactory<AppliedDetention>().GetRepository())
            {
                // Standard detentions have no group: DetentionGroupId is Guid.Empty, and no
                // SelectedDate or lunch/afternoon flag is set.
                IEnumerable<AppliedDetention> detentions = studentIds.Select(id =>
                {
                    return new AppliedDetention
                    {
                        StudentId = id,
                        DetentionGroupId = Guid.Empty,
                        EventId = newEvent.Id
                    };
                });

                repo.AddAll(detentions);
                await repo.CommitChangesAsync();
            }

            using (IRepository<RecentLoggedEvent> repo = new RepositoryFactory<RecentLoggedEvent>().GetRepository())
            {
                repo.Add(new RecentLoggedEvent { EventId = newEvent.Id });
                await repo.CommitChangesAsync();
            }

            return newEvent;
        }

        /// <summary>
        /// Clears the behaviour for students.
        /// </summary>
        /// <param name="studentIds">Ids of the students</param>
        /// <param name="classId">Id of the class</param>
        /// <returns>A task representing whether the async operation has been completed</returns>
        public async Task<Event> ClearStudentBehaviourAsync(Guid[] studentIds, Guid classId)
        {
            // An empty array returns null; studentIds must not be null, since Length is read
            // directly.
            if (studentIds.Length == 0)
            {
                return null;
            }

            Event e = new Event
            {
                Id = Guid.NewGuid(),
                Time = DateTime.UtcNow,
                ClassId = classId
            };

            using (IRepository<Event> repo = new RepositoryFactory<Event>().GetRepository())
            {
                repo.Add(e);
                await repo.CommitChangesAsync();
            }

            using (IRepository<AppliedBehaviour> repo = new RepositoryFactory<AppliedBehaviour>().GetRepository())
            {
                List<AppliedBehaviour> appliedBehaviours = new List<AppliedBehaviour>();
                foreach (Guid id in studentIds)
                {
                    // Guid.Empty as BehaviourId sets these rows apart from the special id written
                    // by the colour clears.
                    appliedBehaviours.Add(new AppliedBehaviour
                    {
                        StudentId = id,
                        BehaviourId = Guid.Empty,
                        EventId = e.Id
                    });
                }

                repo.AddAll(appliedBehaviours);
                await repo.CommitChangesAsync();
            }

            using (IRepository<Student> repo = new RepositoryFactory<Student>().GetRepository())
            {
                IEnumerable<Student> students = await repo.FindAllAsync(s => studentIds.Any(id => s.Id == id));
                foreach (Student student in students)
                {
                    // Resets everything the behaviour methods change: Points, the star, State and
                    // the stored behaviour id.
                    student.Points = 0;
                    student.IsStar = false;
                    student.State = 0;
                    student.AppliedBehaviourId = Guid.Empty;
                }

                repo.UpdateRange(students);
                await repo.CommitChangesAsync();
            }

            // This recent-event row is written whatever GetApplicationStatus returns.
            using (IRepository<RecentLoggedEvent> repo = new RepositoryFactory<RecentLoggedEvent>().GetRepository())
            {
                repo.Add(new RecentLoggedEvent { EventId = e.Id });
                await repo.CommitChangesAsync();
            }

            return e;
        }

        /// <summary>
        /// Undos the last event that was made.
        /// </summary>
        /// <param name="eventId">ID of the event</param>
        /// <returns>A task representing whether the async operation has been completed</returns>
        public async Task UndoLastEventAsync(Guid eventId)
        {
            // Stays null when the event has neither applied behaviours nor detentions, which makes
            // the student step below do nothing.
            Guid[] studentIds = null;

            using (IRepository<AppliedBehaviour> repo = new RepositoryFactory<AppliedBehaviour>().GetRepository())
            {
                // Every applied row the event created, one per student for behaviour, clear and
                // colour-clear events.
                IEnumerable<AppliedBehaviour> appliedBehaviours = await repo.FindAllAsync(a => a.EventId == eventId);

                if (appliedBehaviours.Any())
                {
                    IEnumerable<Guid> appliedBehaviourIds = appliedBehaviours.Select(a => a.Id);
                    studentIds = appliedBehaviours.Select(a => a.StudentId).ToArray();

                    using (IRepository<IncidentReport> incidentReportRepo = new RepositoryFactory<IncidentReport>().GetRepository())
                    {
                        // Incident reports point at applied behaviour rows through IncidentId, so
                        // they are deleted before the rows they reference.
                        IEnumerable<IncidentReport> incidentReports = await incidentReportRepo.FindAllAsync(i => appliedBehaviourIds.Contains(i.IncidentId));

                        if (incidentReports.Any())
                        {
                            incidentReportRepo.DeleteRange(incidentReports);
                            await incidentReportRepo.CommitChangesAsync();
                        }
                    }

                    repo.DeleteRange(appliedBehaviours);

                    await repo.CommitChangesAsync();
                }
            }

            // The detention methods here write no applied behaviour rows, so for detention events
            // the student ids come from this block.
            using (IRepository<AppliedDetention> repo = new RepositoryFactory<AppliedDetention>().GetRepository())
            {
                IEnumerable<AppliedDetention> detentions = await repo.FindAllAsync(d => d.EventId == eventId);

                if (detentions.Any())
                {
                    // If the event has detentions, their student ids replace any taken from
                    // applied behaviours above.
                    studentIds = detentions.Select(d => d.StudentId).ToArray();

                    repo.DeleteRange(detentions);

                    await repo.CommitChangesAsync();
                }
            }

            using (IRepository<BehaviourCategory> repo = new RepositoryFactory<BehaviourCategory>().GetRepository())
            {
                await repo.AllAsync();
            }

            bool isDisableBehaviourStepDown = false;

            // Same SchoolSetting read as in SetStudentBehaviourAsync, with false when no row
            // exists.
            using (IRepository<SchoolSetting> repo = new RepositoryFactory<SchoolSetting>().GetRepository())
            {
                IEnumerable<SchoolSetting> setting = await repo.AllAsync();

                if (setting.Any())
                {
                    isDisableBehaviourStepDown = setting.First().IsDisableBehaviourStepDown;
                }
                else
                {
                    isDisableBehaviourStepDown = false;
                }
            }

            // The student reset runs only when step-down is disabled, the one case in which
            // SetStudentBehaviourAsync stores AppliedBehaviourId. State, Points and IsStar are not
            // restored.
            if (isDisableBehaviourStepDown)
            {
                using (IRepository<Student> repo = new RepositoryFactory<Student>().GetRepository())
                {
                    if (studentIds != null && studentIds.Any())
                    {
                        IEnumerable<Student> students = await repo.FindAllAsync(s => studentIds.Any(id => s.Id == id));

                        foreach (Student student in students)
                        {
                            student.AppliedBehaviourId = Guid.Empty;
                        }

                        repo.UpdateRange(students);
                        await repo.CommitChangesAsync();
                    }
                }
            }

            using (IRepository<RecentLoggedEvent> repo = new RepositoryFactory<RecentLoggedEvent>().GetRepository())
            {
                // A missing recent-event row is skipped, since that row is written only when the
                // status was true at the time of the event.
                RecentLoggedEvent ev = await repo.FindAsync(r => r.EventId == eventId);

                if (ev != null)
                {
                    repo.Delete(ev);
                    await repo.CommitChangesAsync();
                }
            }

            using (IRepository<Event> repo = new RepositoryFactory<Event>().GetRepository())
            {
                Event e = await repo.FindAsync(x => x.Id == eventId);

                // A missing event returns quietly; the child rows above are already deleted by
                // then.
                if (e == null)
                {
                    return;
                }

                repo.Delete(e);
                await repo.CommitChangesAsync();
            }
        }

        /// <summary>
        /// Updates the behaviours active status.
        /// </summary>
        /// <param name="behaviours">Updated behaviours</param>
        /// <returns>A task representing whether the async operation has been completed</returns>
        public async Task<bool> SetBehavioursAsync(IEnumerable<Behaviour> behaviours)
        {
            // Null or empty input returns false without opening a repository.
            if (behaviours == null || !behaviours.Any())
            {
                return false;
            }

            using (IRepository<Behaviour> repo = new RepositoryFactory<Behaviour>().GetRepository())
            {
                IEnumerable<Guid> ids = behaviours.Select(b => b.Id);
                // Only ids found in the store are processed; passed behaviours with unknown ids
                // are ignored.
                IEnumerable<Behaviour> entities = await repo.FindAllAsync(b => ids.Any(id => b.Id == id));
                int count = 0;

                foreach (Behaviour entity in entities)
                {
                    Behaviour uiBehaviour = behaviours.FirstOrDefault(b => b.Id == entity.Id);

                    // Only IsActive is copied from the input; other fields in the passed
                    // behaviours are ignored.
                    if (uiBehaviour != null && entity.IsActive != uiBehaviour.IsActive)
                    {
                        entity.IsActive = uiBehaviour.IsActive;
                        ++count;
                    }
                }

                repo.UpdateRange(entities);

                // Returns true only when the count CommitChangesAsync reports equals the number of
                // IsActive flags changed here. Example: three behaviours passed, two flipped,
                // count 2, so a commit reporting 2 gives true.
                return await repo.CommitChangesAsync() == count;
            }
        }

        /// <summary>
        /// Sets up the behaviours.
        /// </summary>
        /// <returns>A task representing whether the async operation has been completed</returns>
        public async Task SetupAsync()
        {
            // Category ids are new on each run, while the behaviour ids below are fixed, so
            // UpdateAsync finds behaviours by id and never by category.
            Guid redCatId = Guid.NewGuid();
            Guid yellowCatId = Guid.NewGuid();
            Guid amberCatId = Guid.NewGuid();
            Guid greenCatId = Guid.NewGuid();

            using (IRepository<BehaviourCategory> repo = new RepositoryFactory<BehaviourCategory>().GetRepository())
            {
                // Order runs from 3 for Reds down to 0 for Greens and becomes a student's State
                // when a negative category is applied; only Greens is IsPositive.
                BehaviourCategory red = new BehaviourCategory
                {
                    Id = redCatId,
                    Name = "Reds",
                    Colour = 0xffcc1e1c,
                    Order = 3,
                    ShowColour = true
                };

                BehaviourCategory yellow = new BehaviourCategory
                {
                    Id = yellowCatId,
                    Name = "Yellows",
                    Colour = 0xffdcd922,
                    Order = 2,
                    ShowColour = true
                };

                BehaviourCategory orange = new BehaviourCategory
                {
                    Id = amberCatId,
                    Name = "Oranges",
                    Colour = 0xffffb500,
                    Order = 1,
                    ShowColour = true
                };

                BehaviourCategory green = new BehaviourCategory
                {
                    Id = greenCatId,
                    Name = "Greens",
                    Colour = 0xff38b81e,
                    Order = 0,
                    ShowColour = false,
                    IsPositive = true
                };

                repo.Add(red);
                repo.Add(yellow);
                repo.Add(orange);
                repo.Add(green);
                await repo.CommitChangesAsync();
            }

            using (IRepository<Behaviour> repo = new RepositoryFactory<Behaviour>().GetRepository())
            {
                List<Behaviour> behaviours = new List<Behaviour>();

                int count = 0;
                // Ids join a letter per category (A green, B amber, C yellow, D red) with the list
                // index, e.g. the third green title gets ...0000A2. The index fills one character
                // of the last Guid group, so each list can hold at most ten titles before the
                // string no longer parses. greenIcons is read with the same index and needs at
                // least as many entries.
                foreach (string title in greenTitles)
                {
                    behaviours.Add(new Behaviour
                    {
                        Id = new Guid($"00000000-0000-0000-0000-0000000000A{count}"),
                        BehaviourCategoryId = greenCatId,
                        Name = title,
                        Points = 1,
                        IsActive = true,
                        Icon = greenIcons[count],
                        Order = count
                    });

                    ++count;
                }

                // Exceed Expectations takes the first id in SpecialBehaviourIds.Ids, which
                // SetStudentBehaviourAsync checks to set the star and reset State; its Order
                // follows the last green one, e.g. 8 with eight green titles.
                behaviours.Add(new Behaviour
                {
                    Id = SpecialBehaviourIds.Ids[0],
                    BehaviourCategoryId = greenCatId,
                    Name = "Exceed Expectations",
                    Points = 10,
                    IsActive = true,
                    Icon = "SuperStar.png",
                    Order = count,
                    ShowTrueColour = true
                });

                count = 0;
                foreach (string title in amberTitles)
                {
                    // Amber and yellow both take their icons from yellowAmberIcons by index.
                    behaviours.Add(new Behaviour
                    {
                        Id = new Guid($"00000000-0000-0000-0000-0000000000B{count}"),
                        BehaviourCategoryId = amberCatId,
                        Name = title,
                        Points = 0,
                        IsActive = true,
                        Icon = yellowAmberIcons[count],
                        Order = count
                    });

                    ++count;
                }

                count = 0;
                foreach (string title in yellowTitles)
                {
                    behaviours.Add(new Behaviour
                    {
                        Id = new Guid($"00000000-0000-0000-0000-0000000000C{count}"),
                        BehaviourCategoryId = yellowCatId,
                        Name = title,
                        Points = 0,
                        IsActive = true,
                        Icon = yellowAmberIcons[count],
                        Order = count
                    });

                    ++count;
                }

                count = 0;
                foreach (string title in redTitles)
                {
                    behaviours.Add(new Behaviour
                    {
                        Id = new Guid($"00000000-0000-0000-0000-0000000000D{count}"),
                        BehaviourCategoryId = redCatId,
                        Name = title,
                        Points = 0,
                        IsActive = true,
                        Icon = redIcons[count],
                        Order = count
                    });

                    ++count;
                }

                // Behaviours are committed before the ClassBehaviour links that name them.
                repo.AddAll(behaviours);
                await repo.CommitChangesAsync();

                // local classes have cohort 0: offer them the seeded behaviours (a sync replaces these rows)
                using (IRepository<ClassBehaviour> classBehaviourRepo = new RepositoryFactory<ClassBehaviour>().GetRepository())
                {
                    classBehaviourRepo.AddAll(behaviours.Select(b => new ClassBehaviour { BehaviourId = b.Id }));
                    await classBehaviourRepo.CommitChangesAsync();
                }
            }
        }

        /// <summary>
        /// Updates the behaviours.
        /// </summary>
        /// <returns>A task representing whether the async operation has been completed.</returns>
        public async Task<bool> UpdateBehavioursAsync()
        {
            // Delegates to the static UpdateAsync; no instance field is used.
            return await UpdateAsync();
        }

        /// <summary>
        /// Updates the behaviours.
        /// </summary>
        /// <returns>A task representing whether the async operation has been completed.</returns>
        private static async Task<bool> UpdateAsync()
        {
            // Refreshes Name and Order of the seeded behaviours in place, leaving icons, points,
            // active flags and the special behaviour untouched.
            using (IRepository<Behaviour> repo = new RepositoryFactory<Behaviour>().GetRepository())
            {
                List<Behaviour> behaviours = new List<Behaviour>();

                // green behaviours
                int count = 0;
                foreach (string title in greenTitles)
                {
                    Guid id = new Guid($"00000000-0000-0000-0000-0000000000A{count}");
                    Behaviour entity = await repo.FindAsync(b => b.Id == id);

                    // Missing rows and rows the user has edited are skipped, but count still
                    // advances so each later title stays matched to its own id. Example: if ...A1
                    // is missing, Working hard still updates ...A2.
                    if (entity == null || entity.IsUserEdited)
                    {
                        ++count;
                        continue;
                    }

                    entity.Name = title;
                    entity.Order = count;
                    behaviours.Add(entity);
                    ++count;
                }

                // amber behaviours
                count = 0;
                // Same rule for the amber ids built with letter B.
                foreach (string title in amberTitles)
                {
                    Guid id = new Guid($"00000000-0000-0000-0000-0000000000B{count}");
                    Behaviour entity = await repo.FindAsync(b => b.Id == id);

                    if (entity == null || entity.IsUserEdited)
                    {
                        ++count;
                        continue;
                    }

                    entity.Name = title;
                    entity.Order = count;
                    behaviours.Add(entity);
                    ++count;
                }

                // yellow behaviours
                count = 0;
                // Same rule for the yellow ids built with letter C.
                foreach (string title in yellowTitles)
                {
                    Guid id = new Guid($"00000000-0000-0000-0000-0000000000C{count}");
                    Behaviour entity = await repo.FindAsync(b => b.Id == id);

                    if (entity == null || entity.IsUserEdited)
                    {
                        ++count;
                        continue;
                    }

                    entity.Name = title;
                    entity.Order = count;
                    behaviours.Add(entity);
                    ++count;
                }

                // red behaviours
                count = 0;
                // Same rule for the red ids built with letter D.
                foreach (string title in redTitles)
                {
                    Guid id = new Guid($"00000000-0000-0000-0000-0000000000D{count}");
                    Behaviour entity = await repo.FindAsync(b => b.Id == id);

                    if (entity == null || entity.IsUserEdited)
                    {
                        ++count;
                        continue;
                    }

                    entity.Name = title;
                    entity.Order = count;
                    behaviours.Add(entity);
                    ++count;
                }

                repo.UpdateRange(behaviours);
                await repo.CommitChangesAsync();
            }

            // The commit result is not inspected, so the method returns true whenever it gets this
            // far.
            return true;
        }

        /// <summary>
        /// Index i gives the title of seeded id ...A{i} and pairs with greenIcons[i]; reordering
        /// entries changes which stored behaviour gets which title on the next UpdateAsync.
        /// </summary>
        private static readonly string[] greenTitles = new string[]
        {
            "Joining in/contributing well",
            "Sat quietly",
            "Working hard",
            "Being helpful",
            "Great effort",
            "Ignoring behaviour",
            "Ready first",
            "Tidying up"
        };

        /// <summary>
        /// Parallel to greenTitles by index, so it needs at least as many entries.
        /// </summary>
        private static readonly string[] greenIcons = new string[]
        {
            "FollowingInstruction.png",
            "SatQuietly.png",
            "GoodWork.png",
            "Helpful.png",
            "GoodAttitude.png",
            "IgnoringBad.png",
            "Time.png",
            "TidyingUp.png"
        };

        /// <summary>
        /// Titles for ids ...B{i}, under the Oranges category; same text as yellowTitles.
        /// </summary>
        private static readonly string[] amberTitles = new string[]
        {
            "Not following instruction",
            "Talking",
            "Not on task",
            "Disrespectful/silly",
            "Negative attitude",
            "Distracting others",
            "Not ready/late",
            "Making a mess",
            "Other"
        };

        /// <summary>
        /// Titles for ids ...C{i}, under the Yellows category.
        /// </summary>
        private static readonly string[] yellowTitles = new string[]
        {
            "Not following instruction",
            "Talking",
            "Not on task",
            "Disrespectful/silly",
            "Negative attitude",
            "Distracting others",
            "Not ready/late",
            "Making a mess",
            "Other"
        };

        /// <summary>
        /// Shared by the amber and yellow lists and read by position, so it must be at least as
        /// long as both.
        /// </summary>
        private static readonly string[] yellowAmberIcons = new string[]
        {
            "NotFollowingInstruction.png",
            "TalkingOutOfTurn.png",
            "NotWorkingToExpectations.png",
            "Inappropriate.png",
            "BadAttitude.png",
            "IgnoringBad.png",
            "Time.png",
            "TidyingUp.png",
            "Other.png"
        };

        /// <summary>
        /// Titles for ids ...D{i}, under Reds, the Order 3 category that triggers incident reports.
        /// </summary>
        private static readonly string[] redTitles = new string[]
        {
            "Persistent negative behaviour",
            "Dangerous behaviour",
            "Bullying",
            "Disrespectful/silly",
            "Negative attitude",
            "Aggressive behaviour",
            "Violence",
            "Damaging property",
            "Other"
        };

        /// <summary>
        /// Parallel to redTitles by index, so it needs at least as many entries.
        /// </summary>
        private static readonly string[] redIcons = new string[]
        {
            "NotFollowingInstruction.png",
            "Dangerous.png",
            "Bullying.png",
            "Inappropriate.png",
            "BadAttitude.png",
            "Agressive.png",
            "Violence.png",
            "Damage.png",
            "Other.png"
        };
    }
}
