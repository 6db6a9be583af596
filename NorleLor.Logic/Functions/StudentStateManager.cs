/*
 * Computes each student's point total for a class and a single student's current behaviour state
 * and star flag, using applied behaviours, detentions and events read through repositories. An
 * applied behaviour whose BehaviourId is Guid.Empty marks a clear, and only records after a
 * student's latest clear are counted. Both public methods load the class first and return without
 * changing anything if it is not found. A reg group class drops the class filter, so a student's
 * events from any class count. Results are written onto the Student objects passed in (Points,
 * State, IsStar) rather than returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using NorleLor.Logic.Functions.Interfaces;
using NorleLor.Logic.SpecialEvents;
using NorleLor.Models.StandardModels;
using NorleLor.Repository;
using NorleLor.Repository.Interfaces;

namespace NorleLor.Logic.Functions
{
    /// <summary>
    /// Has no fields, so no state carries over between calls; every value is re-read from the
    /// repositories on each call.
    /// </summary>
    public class StudentStateManager : ICalculateStudentState
    {
        /// <summary>
        /// Calculate current states of given students all together. This will have lighter number of DB queries, so much faster than single calculation. Use this for reload scenario.
        /// </summary>
        /// <param name="students"></param>
        /// <param name="classId"></param>
        /// <returns></returns>
        public async Task CalculateClassStudentPoints(IEnumerable<Student> students, Guid classId)
        {
            // Behaviours are split by IsDetention: non-detention ones are scored per application,
            // and only the first entry of the detention dictionary is used for detention points.
            Dictionary<Guid, Behaviour> behaviours = new Dictionary<Guid, Behaviour>();
            Dictionary<Guid, Behaviour> detentionBehaviours = new Dictionary<Guid, Behaviour>();
            // check reg group 
            Class existingClass;
            using (IRepository<Class> repo = new RepositoryFactory<Class>().GetRepository())
            {
                // When no class matches classId, the method returns before any student's Points is
                // touched.
                existingClass = await repo.FindAsync(c => c.Id == classId);
            }
            if (existingClass == null)
            {
                return;
            }

            // get consolidate pupil event setting
            bool isConsolidatePupilEvents = false;
            // Only the first SchoolSetting row is read; with no rows the consolidation flag stays
            // false.
            using (var repo = new RepositoryFactory<SchoolSetting>().GetRepository())
            {
                var settings = await repo.AllAsync();
                if (settings.Any())
                {
                    isConsolidatePupilEvents = settings.First().IsConsolidateAllPupilEvents;
                }
            }
            // get all behaviours 
            using (var repo = new RepositoryFactory<Behaviour>().GetRepository())
            {
                var allBehaviours = await repo.AllAsync();
                // ToDictionary throws if two behaviours share an Id.
                behaviours = allBehaviours.Where(b => !b.IsDetention).ToDictionary(b => b.Id, b => b);
                detentionBehaviours = allBehaviours.Where(b => b.IsDetention).ToDictionary(b => b.Id, b => b);
            }

            // A lazy projection over students; it is captured by the query expressions below as a
            // Contains list and re-enumerated wherever it is used.
            var studentIds = students.Select(s => s.Id);

            // clear time for each student 
            DateTime earliestClearTime = DateTime.MinValue;
            // Maps each student who has a clear to the time of their latest clear; students
            // without one have no key.
            var studentClearTimes = new Dictionary<Guid, DateTime>();

            // for each student applied behaviour 
            IEnumerable<AppliedBehaviour> appliedBehaviours;
            var eventRepo = new RepositoryFactory<Event>();
            using (var repo = new RepositoryFactory<AppliedBehaviour>().GetRepository())
            {
                Expression<Func<AppliedBehaviour, bool>> whereCondition;
                if (existingClass.IsRegGroup)
                {
                    // A reg group matches clear applications in any class; other classes match
                    // only clears on this class's events.
                    whereCondition = a => studentIds.Contains(a.StudentId) &&
                                          a.BehaviourId == Guid.Empty;
                }
                else
                {
                    whereCondition = a => studentIds.Contains(a.StudentId) &&
                                          a.Event.ClassId == classId &&
                                          a.BehaviourId == Guid.Empty;
                }

                var clearBehaviours = await repo.FindAllAsync(whereCondition);
                if (clearBehaviours.Any())
                {
                    using (var eventScoped = eventRepo.GetRepository())
                    {
                        var eventIds = clearBehaviours.Select(a => a.EventId);
                        IEnumerable<Event> events;
                        // Event lookup is widened to all classes for reg groups or when the school
                        // consolidates pupil events.
                        if (existingClass.IsRegGroup || isConsolidatePupilEvents)
                        {
                            events = await eventScoped.FindAllAsync(e => eventIds.Any(eId => e.Id == eId));
                        }
                        else
                        {
                            events = await eventScoped.FindAllAsync(e => e.ClassId == classId && eventIds.Any(eId => e.Id == eId));
                        }

                        // Joins each clear to its event time and keeps each student's latest, e.g.
                        // clears at 09:00 and 11:00 give 11:00.
                        studentClearTimes = clearBehaviours.Join(events, a => a.EventId, e => e.Id, (a, e) => new { a.StudentId, e.Time })
                            .GroupBy(c => c.StudentId).ToDictionary(g => g.Key, g => g.Max(c => c.Time));
                        // a pupil who was never cleared keeps all their behaviours
                        if (events.Any() && studentIds.All(id => studentClearTimes.ContainsKey(id)))
                        {
                            // Ordering descending and taking Last yields the smallest clear time
                            // among the fetched events. It is used only as a lower bound for the
                            // queries below, and it stays at DateTime.MinValue unless every
                            // student has a clear, so no uncleared student loses history.
                            earliestClearTime = events.OrderByDescending(e => e.Time.Ticks).Last().Time;
                        }
                    }
                }
                Expression<Func<AppliedBehaviour, bool>> appliedBehavioursCondition;
                if (existingClass.IsRegGroup || isConsolidatePupilEvents)
                {
                    // Consolidation or a reg group drops the class filter so a student's
                    // behaviours from all classes are summed.
                    appliedBehavioursCondition = a => studentIds.Contains(a.StudentId) && a.Event.Time > earliestClearTime;
                }
                else
                {
                    appliedBehavioursCondition = a => a.Event.ClassId == classId && studentIds.Contains(a.StudentId) && a.Event.Time > earliestClearTime;
                }
                var aBehaviourQuery = repo.AsQueryable();
                // Newest-first ordering is required: ProcessStudentAppliedBehaviours relies on it
                // to stop at each student's most recent clear.
                aBehaviourQuery = aBehaviourQuery.OrderByDescending(a => a.Event.Time).Where(appliedBehavioursCondition);

                appliedBehaviours = await repo.ExecuteQueryAsync(aBehaviourQuery);

            }

            //appliedbehaviours is descending order by event time

            Expression<Func<AppliedDetention, bool>> detentionCondition;
            IQueryable<AppliedDetention> detentionQuery;
            using (var repo = new RepositoryFactory<AppliedDetention>().GetRepository())
            {
                // Here only IsRegGroup widens the query; the consolidation flag is not consulted
                // for detentions.
                if (existingClass.IsRegGroup)
                {
                    detentionCondition = a => studentIds.Contains(a.StudentId) &&
                                      a.Event.Time > earliestClearTime;
                }
                else
                {
                    detentionCondition = a => a.Event.ClassId == classId
                                          && studentIds.Contains(a.StudentId)
                                          && a.Event.Time > earliestClearTime;
                }
                detentionQuery = repo.AsQueryable();
                // Include loads Event so d.Event.Time can be read in memory when filtering by each
                // student's clear time.
                detentionQuery = detentionQuery.Include(a => a.Event).OrderByDescending(a => a.Event.Time).Where(detentionCondition);


                var processingDetentions = await repo.ExecuteQueryAsync(detentionQuery);
                // Keys come from the same students sequence, so the indexers in the loop find
                // every student; a duplicate student Id makes ToDictionary throw.
                var appliedDetentions = ProcessStudentAppliedDetentions(studentIds, processingDetentions)
                    .ToDictionary(d => d.Key, d => d.Value);

                var processingApplications = ProcessStudentAppliedBehaviours(studentIds, appliedBehaviours).ToDictionary(d => d.Key, d => d.Value);
                foreach (var student in students)
                {
                    int pointCalc = 0;

                    var studentApplications = processingApplications[student.Id];
                    // earliestClearTime is only a shared lower bound, so each student's detentions
                    // are trimmed again to those after that student's own latest clear.
                    var studentDetentions = appliedDetentions[student.Id].Where(d => !studentClearTimes.ContainsKey(student.Id) || d.Event.Time > studentClearTimes[student.Id]);
                    foreach (var behaviour in behaviours)
                    {
                        // Points are count times value per behaviour, e.g. three applications of a
                        // 2-point behaviour add 6 and one of a -1 behaviour adds -1.
                        int bPoint = studentApplications.Count(a => a.BehaviourId == behaviour.Key) * behaviour.Value.Points;
                        pointCalc += bPoint;
                    }

                    /* Calculate Detention points*/
                    if (detentionBehaviours.Any() && studentDetentions.Any())
                    {
                        // Every detention is valued at the first detention behaviour's points,
                        // e.g. two detentions at -3 each subtract 6.
                        var detentionBehaviour = detentionBehaviours.First();
                        if (detentionBehaviour.Value.Points != 0)
                        {
                            var detentionPoints = studentDetentions.Count() * detentionBehaviour.Value.Points;
                            pointCalc += detentionPoints;
                        }
                    }

                    // Points is overwritten, not added to, so a reload replaces any earlier total.
                    student.Points = pointCalc;

                } 
            }
        }

        /// <summary>
        /// Because the input is newest first, TakeWhile stops at the student's most recent clear
        /// (BehaviourId Guid.Empty), so only applications made after it are returned. The sequences
        /// are lazy and are re-filtered each time they are enumerated.
        /// </summary>
        private static IEnumerable<KeyValuePair<Guid, IEnumerable<AppliedBehaviour>>> ProcessStudentAppliedBehaviours(
            IEnumerable<Guid> studentIds, IEnumerable<AppliedBehaviour> appliedBehaviours)
        {
            foreach (var studentId in studentIds)
            {
                yield return new KeyValuePair<Guid, IEnumerable<AppliedBehaviour>>(studentId,
                    appliedBehaviours
                        .Where(a => a.StudentId == studentId)
                        .TakeWhile(a => a.BehaviourId != Guid.Empty));
            }
        }

        /// <summary>
        /// Groups detentions by student without any clear cutoff; the per-student clear filter is
        /// applied by the caller.
        /// </summary>
        private static IEnumerable<KeyValuePair<Guid, IEnumerable<AppliedDetention>>> ProcessStudentAppliedDetentions(
                    IEnumerable<Guid> studentIds, IEnumerable<AppliedDetention> appliedDetentions)
        {
            foreach (var id in studentIds)
            {
                yield return new KeyValuePair<Guid, IEnumerable<AppliedDetention>>(id,
                    appliedDetentions.Where(a => a.StudentId == id));
            }
        }
        /// <summary>
        /// Calculate current state of given student singly. This fetches the applied behaviours from DB. This is used for program mode scenario right after applying behaviour.
        /// </summary>
        /// <param name="student"></param>
        /// <param name="categories"></param>
        /// <param name="classId"></param>
        /// <returns></returns>
        public async Task CalculateCurrentStudentState(Student student, IEnumerable<BehaviourCategory> categories, Guid classId)
        {
            // containsStarBehaviour becomes IsStar; hasStarApplications records that the student
            // has a star application at all; isDisableBehaviourStepDown picks how State is
            // derived.
            bool containsStarBehaviour = false;
            bool hasStarApplications = false;
            bool isDisableBehaviourStepDown = false;
            // check whether there are some star behaviours in last applied behaviours. This should be done BEFORE step down state calculation. 

            IEnumerable<AppliedBehaviour> studentAppliedBehaviours;
            AppliedBehaviour[] lastAppliedBehaviours;
            IEnumerable<AppliedBehaviour> behavioursSinceStar;
            Behaviour[] studentBehaviours;
            using (var repo = new RepositoryFactory<SchoolSetting>().GetRepository())
            {
                var settings = await repo.AllAsync();
                if (settings.Any())
                {
                    // Only the first SchoolSetting row is read; with none, step-down stays
                    // enabled.
                    isDisableBehaviourStepDown = settings.First().IsDisableBehaviourStepDown;
                }
            }

            Class studentClass;
            using (var classRepo = new RepositoryFactory<Class>().GetRepository())
            {
                studentClass = await classRepo.FindAsync(c => c.Id == classId);
            }
            if (studentClass == null)
            {
                return;
            }

            using (var repo = new RepositoryFactory<AppliedBehaviour>().GetRepository())
            {
                Expression<Func<AppliedBehaviour, bool>> lastApplicationCondition;
                if (studentClass.IsRegGroup)
                {
                    // For a reg group every application of the student counts; otherwise only
                    // those on this class's events.
                    lastApplicationCondition = a => a.StudentId == student.Id;
                }
                else
                {
                    lastApplicationCondition = a => a.StudentId == student.Id
                    && a.Event.ClassId == classId;
                }

                studentAppliedBehaviours = await repo.FindAllAsync(lastApplicationCondition);

                // get latest credit applications
                var lastAppliedBehaviourCollection =
                    await
                        repo.ExecuteQueryAsync(
                            repo.AsQueryable()
                                .OrderByDescending(a => a.Event.Time)
                                .Where(lastApplicationCondition)
                                .Take(categories.Count() - 1));

                lastAppliedBehaviours = lastAppliedBehaviourCollection.ToArray();

                // get last clear time
                DateTime lastClearTime = DateTime.MinValue;
                // Clears are taken from the full application history fetched above, not from the
                // limited window.
                var lastClearEvents = studentAppliedBehaviours.Where(a => a.BehaviourId == Guid.Empty);
                if (lastClearEvents.Any())
                {
                    using (var eventScoped = new RepositoryFactory<Event>().GetRepository())
                    {
                        var eventIds = lastClearEvents.Select(a => a.EventId);
                        var events = await eventScoped.FindAllAsync(e => eventIds.Contains(e.Id));
                        // The newest clear event's time becomes lastClearTime.
                        lastClearTime = events.OrderByDescending(e => e.Time).First().Time;
                    }
                }


                Expression<Func<AppliedBehaviour, bool>> starBehavioursCondition;
                if (studentClass.IsRegGroup)
                {
                    starBehavioursCondition = a => a.Event.Time > lastClearTime &&
                    a.StudentId == student.Id &&
                    a.BehaviourId == SpecialBehaviourIds.Ids[0];
                }
                else
                {
                    starBehavioursCondition = a => a.Event.Time > lastClearTime &&
                    a.Event.ClassId == classId &&
                    a.StudentId == student.Id &&
                    a.BehaviourId == SpecialBehaviourIds.Ids[0];
                }
                var starQuery = repo.AsQueryable();
                starQuery = starQuery.OrderByDescending(a => a.Event.Time).Where(starBehavioursCondition);

                await repo.ExecuteQueryAsync(starQuery);

                // get last star behaviour
                var lastStarBehaviourEventIds = studentAppliedBehaviours
                    .Where(a => a.BehaviourId == SpecialBehaviourIds.Ids[0])
                    .Select(a => a.EventId);
                if (lastStarBehaviourEventIds.Any())
                {
                    using (var eventScoped = new RepositoryFactory<Event>().GetRepository())
                    {
                        // Only the single newest star event is fetched.
                        var lastStarEvents = await eventScoped.ExecuteQueryAsync(
                            eventScoped.AsQueryable().OrderByDescending(e => e.Time).Where(
                                e => lastStarBehaviourEventIds.Contains(e.Id)).Take(1));
                        var lastStarEvent = lastStarEvents.FirstOrDefault();
                        hasStarApplications = true;


                        Expression<Func<AppliedBehaviour, bool>> CleanBehaviourCondition;
                        if (studentClass.IsRegGroup)
                        {
                            // The >= comparison keeps the star application itself in the result,
                            // so the walk below can reach it.
                            CleanBehaviourCondition = a => a.StudentId == student.Id &&
                                a.Event.Time >= lastStarEvent.Time;
                        }
                        else
                        {
                            CleanBehaviourCondition = a => a.StudentId == student.Id &&
                                a.Event.ClassId == classId &&
                                a.Event.Time >= lastStarEvent.Time;
                        }

                        IQueryable<AppliedBehaviour> cleanQuery;
                        cleanQuery = repo.AsQueryable();
                        cleanQuery = cleanQuery.OrderByDescending(a => a.Event.Time).Where(CleanBehaviourCondition);


                        behavioursSinceStar = await repo.ExecuteQueryAsync(cleanQuery);
                    } // end using

                }
                else
                {
                    // With no star applications an empty set is used, and IsStar ends up false.
                    behavioursSinceStar = new AppliedBehaviour[0];
                }
            }

            using (var behaviourScoped = new RepositoryFactory<Behaviour>().GetRepository())
            {
                var lastAppliedBehaviourIds = lastAppliedBehaviours
                    .Select(a => a.BehaviourId).Distinct();
                // Behaviours are loaded only for the ids in the newest-applications window, so any
                // older application seen in the star walk is not found in studentBehaviours.
                var behaviours = await behaviourScoped.FindAllAsync(b => lastAppliedBehaviourIds.Any(id => b.Id == id));
                studentBehaviours = behaviours.ToArray();

                if (hasStarApplications)
                {
                    // Collects the ids of negative categories; a behaviour in one of these stops
                    // the walk below.
                    var categoryIds = categories.Where(c => !c.IsPositive).Select(c => c.Id);
                    // the star counts only if no negative or unknown behaviour was applied after it
                    foreach (var appliedBehaviour in behavioursSinceStar)
                    {
                        // Walking newest first, reaching any special behaviour id before a
                        // stopping case sets the star flag.
                        if (SpecialBehaviourIds.Ids.Contains(appliedBehaviour.BehaviourId))
                        {
                            containsStarBehaviour = true;
                            break;
                        }
                        var behaviour =
                            studentBehaviours.FirstOrDefault(
                                b => b.Id == appliedBehaviour.BehaviourId);


                        // A behaviour not found in studentBehaviours, which includes clear markers
                        // and anything outside the window, stops the walk just as a negative one
                        // does.
                        if (behaviour == null || (behaviour != null &&
                                                  categoryIds.Contains(behaviour.BehaviourCategoryId)))
                        {
                            break;
                        }
                    }
                }
            }

            // With step-down disabled, a student holding an AppliedBehaviourId takes that
            // behaviour's category Order directly, whether the category is positive or negative.
            if (isDisableBehaviourStepDown)
            {
                if (student.AppliedBehaviourId == Guid.Empty)
                {
                    ProcessStudentState(student, lastAppliedBehaviours, studentBehaviours, categories);
                }
                else
                {
                    using (var behaviourRepo = new RepositoryFactory<Behaviour>().GetRepository())
                    {
                        var studentBehaviour =
                            await
                                behaviourRepo.FindAsync(
                                    b => b.Id == student.AppliedBehaviourId);
                        // An unknown behaviour or one outside the given categories resets State to
                        // 0 and returns early, setting IsStar here because the final assignment is
                        // skipped.
                        if (studentBehaviour == null)
                        {
                            student.State = 0;
                            student.IsStar = containsStarBehaviour;
                            return;
                        }
                        var category = categories.FirstOrDefault(c =>
                                                             c.Id ==
                                                             studentBehaviour.BehaviourCategoryId);
                        if (category == null)
                        {
                            student.State = 0;
                            student.IsStar = containsStarBehaviour;
                            return;
                        }
                        student.State = category.Order;

                    }
                }
            }
            else
            {
                ProcessStudentState(student, lastAppliedBehaviours, studentBehaviours, categories);
            }

            student.IsStar = containsStarBehaviour;
        }

        /// <summary>
        /// Derives State from the newest applications: the newest negative behaviour sets a level
        /// that drops by one for each application made after it, and 0 means no negative state.
        /// </summary>
        private static void ProcessStudentState(Student student, AppliedBehaviour[] lastAppliedBehaviours, Behaviour[] lastBehaviours, IEnumerable<BehaviourCategory> categories)
        {
            // behaviours are behaviour applied walk through 
            if (lastBehaviours != null && lastBehaviours.Any())
            {
                // now calculate positive appliaction stepdown until have fisrt negative behaviour
                // 1. negative category
                var negativeCategories = categories.Where(c => !c.IsPositive);
                // 2. find first negative behaviour, stopping at a star or a clear
                Behaviour firstNegative = null;
                // Position 0 is the newest application, since lastAppliedBehaviours is ordered
                // newest first.
                int negativeStartIndex = 0;
                foreach (var lastApplied in lastAppliedBehaviours)
                {
                    // A clear, or the first of SpecialEventIds.Ids, ends the search, so negatives
                    // from before it are ignored.
                    if (lastApplied.BehaviourId == SpecialEventIds.Ids[0] ||
                        lastApplied.BehaviourId == Guid.Empty)
                    {
                        break;
                    }
                    var behaviour = lastBehaviours.FirstOrDefault(b => b.Id == lastApplied.BehaviourId);

                    // Behaviours not found in lastBehaviours are skipped and the walk moves on to
                    // the next application.
                    if (behaviour != null) // first negative behaviour
                    {
                        var category = negativeCategories.FirstOrDefault(c => c.Id == behaviour.BehaviourCategoryId);
                        if (category != null)
                        {
                            firstNegative = behaviour;
                            // Array.IndexOf returns this element's position, which equals how many
                            // newer applications came after the negative one.
                            negativeStartIndex = Array.IndexOf(lastAppliedBehaviours, lastApplied);
                            break;
                        }
                    }
                }

                // No negative found within the window, or before a stopping entry, gives State 0.
                if (firstNegative == null) // no negative behaviours
                {
                    student.State = 0;
                }
                else //negative behaviours included
                {
                    var firstNegativeCategory = negativeCategories.First(c => c.Id == firstNegative.BehaviourCategoryId);
                    if (negativeStartIndex == 0) // negative behaviour is the latest one
                    {
                        student.State = firstNegativeCategory.Order;
                    }
                    else
                    {
                        // e.g. a negative category with Order 3 at position 1 gives State 2; Order
                        // 1 at position 2 gives 0 through the else branch.
                        if (firstNegativeCategory.Order >= negativeStartIndex) // step down once for each later application
                        {
                            var stepDown = firstNegativeCategory.Order - negativeStartIndex;
                            if (stepDown < 0)
                            {
                                stepDown = 0;
                            }
                            student.State = stepDown;
                        }
                        else
                        {
                            student.State = 0;
                        }
                    }
                }
            }
            else
            {
                // An empty or null behaviour list also gives State 0.
                student.State = 0;
            }
        }
    }
}
