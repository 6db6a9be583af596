/*
 * Provides the student operations of the logic layer: adding, editing, fetching, class-membership
 * lookups, removal, name formatting and latest-behaviour colours. Every method opens its own
 * short-lived repository through RepositoryFactory inside a using block, so no state is kept on
 * the instance and calls can be made in any order. Class membership is held in ClassStudent link
 * rows, so class queries first gather student ids from the links and then load the matching
 * Student rows. Removal marks rows with IsMarkedForDelete and MarkedForDeleteOn and keeps them,
 * except in the case RemoveAllAsync treats as a full delete, where the rows are deleted.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NorleLor.Logic.Functions.Interfaces;
using NorleLor.Models.StandardModels;
using NorleLor.Repository;
using NorleLor.Logic.SpecialEvents;

namespace NorleLor.Logic.Functions
{
    public class StudentManager : IAddStudent, IEditStudent, IGetStudents, IDeleteStudent
    {
        /// <summary>
        /// Splits a full name into its first name, middle names and last name.
        /// </summary>
        /// <param name="name">The full name.</param>
        /// <returns>The first name, the middle names and the last name.</returns>
        [Obsolete]
        public string[] ParseStudentName(string name)
        {
            // A null name becomes empty, and runs of spaces yield no empty parts, so "  Anna   Lee
            // " splits into exactly two parts.
            var parts = (name ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            // With zero or one part there is nothing to treat as a last name, so "Anna" gives
            // ["Anna", "", ""] and an empty or null name gives ["", "", ""].
            if (parts.Length < 2)
                return new[] { parts.FirstOrDefault() ?? string.Empty, string.Empty, string.Empty };

            // Everything between the first and last parts is rejoined with single spaces, so "Anna
            // Maria Jo Lee" gives ["Anna", "Maria Jo", "Lee"], and with two parts the middle is
            // empty.
            return new[] { parts[0], string.Join(" ", parts.Skip(1).Take(parts.Length - 2)), parts[parts.Length - 1] };
        }

        /// <summary>
        /// Adds a new student to the database.
        /// </summary>
        /// <param name="firstName">The first name of the new student.</param>
        /// <param name="middleNames">The middle names of the new student.</param>
        /// <param name="lastName">The last name of the new student.</param>
        /// <returns>The new student on success; null otherwise.</returns>
        public async Task<Student> AddAsync(string firstName, string middleNames, string lastName)
        {
            // Only the first name is required. Null or blank middle and last names are normalised
            // to empty so the Trim calls below cannot fail on null.
            if (string.IsNullOrWhiteSpace(firstName))
                return null;

            if (string.IsNullOrWhiteSpace(middleNames))
                middleNames = string.Empty;

            if (string.IsNullOrWhiteSpace(lastName))
                lastName = string.Empty;

            Student newStudent = new Student
            {
                Id = Guid.NewGuid(),
                FirstName = firstName.Trim(),
                MiddleNames = middleNames.Trim(),
                LastName = lastName.Trim(),
                CreadedOn = DateTime.UtcNow
            };

            // Success requires the commit to report exactly one changed row, the new student; any
            // other count yields null even though the object was built.
            using (var repo = new RepositoryFactory<Student>().GetRepository())
            {
                repo.Add(newStudent);
                return await repo.CommitChangesAsync() == 1 ? newStudent : null;
            }
        }
        /// <summary>
        /// Edits an existing student in the database.
        /// </summary>
        /// <param name="studentId">The id of the student to edit.</param>
        /// <param name="firstName">The new first name of the student.</param>
        /// <param name="middleNames">The new middle names of the student.</param>
        /// <param name="lastName">The new last name of the student.</param>
        /// <returns>True on success; false otherwise.</returns>
        public async Task<bool> EditAsync(Guid studentId, string firstName, string middleNames, string lastName)
        {
            // An empty id or a blank first name is rejected before any database access.
            if (studentId == Guid.Empty)
                return false;

            if (string.IsNullOrWhiteSpace(firstName))
                return false;

            if (string.IsNullOrWhiteSpace(middleNames))
                middleNames = string.Empty;

            if (string.IsNullOrWhiteSpace(lastName))
                lastName = string.Empty;

            using (var repo = new RepositoryFactory<Student>().GetRepository())
            {
                // The student is loaded and modified through the same repository that commits it,
                // so the returned bool reflects whether exactly one row was written.
                var s = await repo.FindAsync(x => x.Id == studentId);
                if (s == null)
                    return false;

                s.FirstName = firstName.Trim();
                s.MiddleNames = middleNames.Trim();
                s.LastName = lastName.Trim();

                repo.Update(s);

                return await repo.CommitChangesAsync() == 1;
            }
        }
        /// <summary>
        /// Retrieves a student with the given id.
        /// </summary>
        /// <param name="studentId">The id of the student to retrieve.</param>
        /// <returns>The Student with the given id.</returns>
        public async Task<Student> GetAsync(Guid studentId)
        {
            // The empty id returns null without a query, which is the same result as an id that
            // matches no student.
            if (studentId == Guid.Empty)
                return null;

            using (var repo = new RepositoryFactory<Student>().GetRepository())
            return await repo.FindAsync(s => s.Id == studentId);
        }
        /// <summary>
        /// Retrieves all students in the given class.
        /// </summary>
        /// <param name="classId">The id of the class to retrieve a list of students for.</param>
        /// <returns>An IEnumerable containing all Students in the class.</returns>
        public async Task<IEnumerable<Student>> GetClassStudentsAsync(Guid classId)
        {
            // Callers need to tell the two outcomes apart: null means the class id was empty, and
            // an empty array means the class has no active members.
            if (classId == Guid.Empty)
                return null;

            Guid[] studentIds;
            using (var repo = new RepositoryFactory<ClassStudent>().GetRepository())
            {
                // Links marked for delete are excluded, so soft-removed students do not appear in
                // the class.
                var classStudents = await repo.FindAllAsync(cs => cs.ClassId == classId && cs.IsMarkedForDelete == false);
                studentIds = classStudents.Select(cs => cs.StudentId)
                                          .ToArray();
            }

            // Returning early skips a second repository and a query with an empty id list.
            if (studentIds.Length == 0)
                return new Student[0];

            using (var repo = new RepositoryFactory<Student>().GetRepository())
            {
                var query = repo.AsQueryable();
                // Matching each student against the captured id array restricts the result to the
                // ids collected from the links.
                query = query.Where(s => studentIds.Any(id => s.Id == id));
                return await repo.ExecuteQueryAsync(query);
            }
        }
        /// <summary>
        /// Synchronous counterpart of GetClassStudentsAsync with the same null versus empty-array
        /// results and the same exclusion of soft-deleted links.
        /// </summary>
        public IEnumerable<Student> GetClassStudents(Guid classId)
        {
            if (classId == Guid.Empty)
                return null;

            Guid[] studentIds;
            using (var repo = new RepositoryFactory<ClassStudent>().GetRepository())
            {
                var classStudents = repo.FindAll(cs => cs.ClassId == classId && cs.IsMarkedForDelete == false);
                studentIds = classStudents.Select(cs => cs.StudentId)
                                          .ToArray();
            }

            if (studentIds.Length == 0)
                return new Student[0];

            using (var repo = new RepositoryFactory<Student>().GetRepository())
                return repo.FindAll(s => studentIds.Any(id => s.Id == id));
        }
        /// <summary>
        /// Removes all students with the given ids.
        /// </summary>
        /// <param name="ids">An enumerable containing all the ids of the students to remove.</param>
        /// <returns>True if removal was a success; false otherwise.</returns>
        public async Task<bool> RemoveAllAsync(IEnumerable<Guid> ids)
        {
            // A null or empty id set is reported as failure without touching any repository.
            if (ids == null || !ids.Any())
                return false;

            // Decides between soft and hard removal for both the links and the students below, so
            // it must be settled before either repository writes.
            bool fullDelete = false;

            using (var repo = new RepositoryFactory<ClassStudent>().GetRepository())
            {
                var classStudents = await repo.FindAllAsync(cs => ids.Any(id => cs.StudentId == id));

                using (var classRepo = new RepositoryFactory<Class>().GetRepository())
                {
                    // Only the first link found is inspected. With no links at all, or when that
                    // link's class cannot be found, the removal becomes a full delete.
                    ClassStudent csFirst = classStudents.FirstOrDefault();
                    if (csFirst == null)
                        fullDelete = true;

                    // With no first link the id falls back to Guid.Empty, and the lookup below
                    // then searches for that id.
                    Guid classId = csFirst?.ClassId ?? Guid.Empty;

                    Class deletedClass = await classRepo.FindAsync(c => c.Id == classId);
                    if (deletedClass == null)
                        fullDelete = true;
                }

                if (!fullDelete)
                {
                    // Soft removal stamps every link with the same kind of UTC mark instead of
                    // deleting it.
                    foreach (ClassStudent cs in classStudents)
                    {
                        cs.IsMarkedForDelete = true;
                        cs.MarkedForDeleteOn = DateTime.UtcNow;
                    }

                    repo.UpdateRange(classStudents);
                }
                else
                    repo.DeleteRange(classStudents);

                // The count committed for the links is not checked; only the student commit
                // decides the result.
                await repo.CommitChangesAsync();
            }

            using (var repo = new RepositoryFactory<Student>().GetRepository())
            {
                var students = await repo.FindAllAsync(s => ids.Any(id => s.Id == id));
                if (!fullDelete)
                {
                    foreach (Student s in students)
                    {
                        s.IsMarkedForDelete = true;
                        s.MarkedForDeleteOn = DateTime.UtcNow;
                    }

                    repo.UpdateRange(students);
                }
                else
                    repo.DeleteRange(students);

                // The result is true only when the number of student rows written equals the
                // number of ids passed in, so duplicate ids or ids with no matching student make
                // it false even when the other rows were written.
                return await repo.CommitChangesAsync() == ids.Count();
            }
        }
        /// <summary>
        /// Removes a student with the given id.
        /// </summary>
        /// <param name="id">The id of the student to remove.</param>
        /// <returns>True if removal was a success; false otherwise.</returns>
        public async Task<bool> RemoveAsync(Guid id)
        {
            // Every link of the student is marked, including links already marked, which refreshes
            // their MarkedForDeleteOn.
            using (var repo = new RepositoryFactory<ClassStudent>().GetRepository())
            {
                var classStudent = await repo.FindAllAsync(cs => cs.StudentId == id);
                if (classStudent.Any())
                {
                    foreach (ClassStudent cs in classStudent)
                    {
                        cs.IsMarkedForDelete = true;
                        cs.MarkedForDeleteOn = DateTime.UtcNow;
                    }
                    repo.UpdateRange(classStudent);
                    // The links are committed before the student is looked up, so an id with links
                    // but no student row still has its links marked, even though the method
                    // returns false.
                    await repo.CommitChangesAsync();
                }
            }

            using (var repo = new RepositoryFactory<Student>().GetRepository())
            {
                var s = await repo.FindAsync(x => x.Id == id);
                if (s == null)
                    return false;
                s.IsMarkedForDelete = true;
                s.MarkedForDeleteOn = DateTime.UtcNow;
                repo.Update(s);
                // The student is kept and only marked; true means exactly one row was committed.
                return await repo.CommitChangesAsync() == 1;
            }
        }
        /// <summary>
        /// Retrieves the most recent behaviour colour of the given student.
        /// </summary>
        /// <param name="studentIds">The ids of the students to retrieve the status of.</param>
        /// <returns>An enumerable containing the colours of the students with the given ids.</returns>
        public async Task<IEnumerable<Tuple<Guid, uint>>> GetStudentStatusAsync(IEnumerable<Guid> studentIds)
        {
            // The list is sized for one applied behaviour per student, the most this loop can add.
            var aBehaviours = new List<AppliedBehaviour>(studentIds.Count());
            using (var repo = new RepositoryFactory<AppliedBehaviour>().GetRepository())
            {
                foreach (Guid id in studentIds)
                {
                    var query = repo.AsQueryable();
                    // Sorting by the event time's ticks, descending, and taking one row gives the
                    // latest applied behaviour of each student. One query runs per student id.
                    query = query.OrderByDescending(a => a.Event.Time.Ticks)
                                 .Where(a => a.StudentId == id)
                                 .Take(1);
                    var latestBehaviours = await repo.ExecuteQueryAsync(query);
                    // A student with no applied behaviours adds nothing, so that student has no
                    // entry in the returned list.
                    aBehaviours.AddRange(latestBehaviours);
                }
            }
            // Behaviours and their categories are then fetched in two batched queries rather than
            // one per applied behaviour.
            var aBehaviourIds = aBehaviours.Select(a => a.BehaviourId)
                                           .ToArray();

            var studentStatuses = new List<Tuple<Guid, uint>>();

            IEnumerable<Behaviour> behaviours;
            using (var repo = new RepositoryFactory<Behaviour>().GetRepository())
                behaviours = await repo.FindAllAsync(b => aBehaviourIds.Any(id => b.Id == id));

            IEnumerable<BehaviourCategory> categories;
            using (var repo = new RepositoryFactory<BehaviourCategory>().GetRepository())
            {
                var bCIds = behaviours.Select(b => b.BehaviourCategoryId)
                                      .ToArray();
                categories = await repo.FindAllAsync(c => bCIds.Any(id => c.Id == id));
            }

            foreach (AppliedBehaviour a in aBehaviours)
            {
                uint colour = 0x000000;

                // An empty behaviour id, or the first special event id, maps to 0xFFFFFF without
                // looking up any category.
                if (a.BehaviourId == Guid.Empty || a.BehaviourId == SpecialEventIds.Ids[0])
                {
                    colour = 0xFFFFFF;
                }
                else
                {
                    Guid categoryId = behaviours.FirstOrDefault(b => b.Id == a.BehaviourId).BehaviourCategoryId;
                    BehaviourCategory c = categories.FirstOrDefault(x => x.Id == categoryId);

                    // A category's own colour is used only when ShowColour is set; otherwise the
                    // same 0xFFFFFF fallback applies.
                    if (c.ShowColour)
                        colour = c.Colour;
                    else
                        colour = 0xFFFFFF;
                }

                // Each pair holds the student id and the chosen colour, in the order the ids were
                // supplied, skipping students that had no behaviour.
                var studentBehaviourColourPair = new Tuple<Guid, uint>(a.StudentId, colour);

                studentStatuses.Add(studentBehaviourColourPair);
            }

            return studentStatuses;
        }

        /// <summary>
        /// Returns the students who belonged to the class at some point from the start of the day
        /// of `from` onward: links that are still active or were marked for delete at or after that
        /// midnight. `to` is used only to reject a reversed range.
        /// </summary>
        public IEnumerable<Student> GetClassStudentsInDateRange(Guid classId, DateTime from, DateTime to)
        {
            if (classId == Guid.Empty)
                return null;

            if (from > to)
                return null;

            // Truncating to the date widens the window to the whole first day. For example, with
            // `from` at 14:30, a link marked at 09:00 that same day is still included.
            DateTime _from = from.Date;

            Guid[] studentIds;
            using (var repo = new RepositoryFactory<ClassStudent>().GetRepository())
            {
                var classStudents = repo.FindAll(cs => cs.ClassId == classId &&
                                                       (cs.IsMarkedForDelete == false || cs.MarkedForDeleteOn >= _from));
                studentIds = classStudents.Select(cs => cs.StudentId)
                                          .ToArray();
            }

            if (studentIds.Length == 0)
                return new Student[0];

            using (var repo = new RepositoryFactory<Student>().GetRepository())
                return repo.FindAll(s => studentIds.Any(id => s.Id == id));
        }

        /// <summary>
        /// Asynchronous counterpart of GetClassStudentsInDateRange with the same day-start cut-off
        /// and the same null versus empty-array results.
        /// </summary>
        public async Task<IEnumerable<Student>> GetClassStudentsInDateRangeAsync(Guid classId, DateTime from, DateTime to)
        {
            if (classId == Guid.Empty)
                return null;

            if (from > to)
                return null;

            DateTime _from = from.Date;

            Guid[] studentIds;
            using (var repo = new RepositoryFactory<ClassStudent>().GetRepository())
            {
                var classStudents = await repo.FindAllAsync(cs => cs.ClassId == classId &&
                                                                  (cs.IsMarkedForDelete == false || cs.MarkedForDeleteOn >= _from));
                studentIds = classStudents.Select(cs => cs.StudentId)
                                          .ToArray();
            }

            if (studentIds.Length == 0)
                return new Student[0];

            using (var repo = new RepositoryFactory<Student>().GetRepository())
            {
                var query = repo.AsQueryable();
                query = query.Where(s => studentIds.Any(id => s.Id == id));
                return await repo.ExecuteQueryAsync(query);
            }
        }

        /// <summary>
        /// Formats the name as first name, a space, then last name. Middle names are left out, and
        /// an unknown id gives an empty string.
        /// </summary>
        public string GetStudentNameById(Guid id)
        {
            using (var repo = new RepositoryFactory<Student>().GetRepository())
            {
                var s = repo.Find(si => si.Id == id);
                if (s == null)
                    return string.Empty;
                else
                    return $"{s.FirstName} {s.LastName}";
            }
        }

        /// <summary>
        /// Builds a string of initials ordered by first name, then last name. For Ben Cole and Anna
        /// Lee it produces "A L, B C, ", and every entry, including the last, ends with ", ".
        /// </summary>
        public string GetStudentNamesByIds(IEnumerable<Guid> ids)
        {
            if (!ids.Any())
                return string.Empty;

            using (var repo = new RepositoryFactory<Student>().GetRepository())
            {
                Guid[] idsArray = ids.ToArray();
                var students = repo.FindAll(s => idsArray.Any(id => s.Id == id))
                                    .OrderBy(s => s.FirstName)
                                    .ThenBy(s => s.LastName)
                                    .ToArray();

                var sb = new StringBuilder();
                // Count() on the array walks the sorted students in index order, one initials pair
                // per student.
                for (int i = 0; i < students.Count(); i++)
                {
                    sb.Append($"{students[i].FirstName.FirstOrDefault()} " +
                              $"{students[i].LastName.FirstOrDefault()}, ");
                }
                return sb.ToString();
            }
        }
    }
}
