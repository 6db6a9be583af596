/*
 * Creates, edits, lists and deletes classes and links students to them, with each method opening
 * its own repository from a RepositoryFactory and disposing it before returning, so no state is
 * kept between calls. Most writes count as successful only when the commit reports exactly one
 * affected row. Deletion is soft by default: the class and its ClassStudent links are flagged with
 * IsMarkedForDelete and a UTC timestamp. A class whose CreadedOn is DateTime.MinValue, which
 * GenerateDemoClassAsync produces, is removed outright instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NorleLor.Logic.Functions.Interfaces;
using NorleLor.Models.StandardModels;
using NorleLor.Repository;
using NorleLor.Repository.Interfaces;

namespace NorleLor.Logic.Functions
{
    public class ClassManager : IAddClass, IEditClass, IGetClasses, IDeleteClass
    {
        public async Task<Class> AddAsync(string className)
        {
            if (string.IsNullOrWhiteSpace(className))
            {
                // Blank or whitespace names give null rather than an exception, so callers must
                // check the result.
                return null;
            }
            // The name is stored untrimmed, unlike EditAsync, and the real UTC creation time means
            // DeleteAsync will later only mark this class.
            Class toReturn = new Class
            {
                Id = Guid.NewGuid(),
                Name = className,
                YearId = Guid.Empty,
                CreadedOn = DateTime.UtcNow
            };
            using (IRepository<Class> repo = new RepositoryFactory<Class>().GetRepository())
            {
                repo.Add(toReturn);
                int res = await repo.CommitChangesAsync();
                // Any commit count other than 1 is reported as null.
                return res == 1 ? toReturn : null;
            }
        }

        public async Task<bool> AddStudentToClass(Guid classId, Guid studentId)
        {
            if (classId == Guid.Empty || studentId == Guid.Empty)
            {
                return false;
            }
            ClassStudent toAdd = new ClassStudent
            {
                Id = Guid.NewGuid(),
                ClassId = classId,
                StudentId = studentId,
                CreadedOn = DateTime.UtcNow
            };
            using (IRepository<ClassStudent> repository = new RepositoryFactory<ClassStudent>().GetRepository())
            {
                // An existing link for the same class and student makes the call return false
                // without writing; the predicate does not look at IsMarkedForDelete.
                if (await repository.FindAsync(c => c.ClassId == classId && c.StudentId == studentId) != null)
                {
                    return false;
                }
                repository.Add(toAdd);
                int res = await repository.CommitChangesAsync();
                return res == 1;
            }
        }

        public async Task<bool> DeleteAsync(Guid id)
        {
            if (id == Guid.Empty)
            {
                return false;
            }
            // Links are marked in their own repository and commit first; that commit's result is
            // discarded, so the class step runs whatever it returned.
            using (IRepository<ClassStudent> repo = new RepositoryFactory<ClassStudent>().GetRepository())
            {
                var wantedClassStudents = await repo.FindAllAsync(cs => cs.ClassId == id);
                if (wantedClassStudents.Any())
                {
                    foreach (var item in wantedClassStudents)
                    {
                        item.IsMarkedForDelete = true;
                        item.MarkedForDeleteOn = DateTime.UtcNow;
                    }
                    repo.UpdateRange(wantedClassStudents);
                    _ = await repo.CommitChangesAsync();
                }
            }
            using (IRepository<Class> repository = new RepositoryFactory<Class>().GetRepository())
            {
                Class wantedClass = await repository.FindAsync(c => c.Id == id);
                if (wantedClass == null)
                {
                    return false;
                }
                // DateTime.MinValue identifies a demo class, which is deleted physically; every
                // other class is only marked.
                if (wantedClass.CreadedOn == DateTime.MinValue)
                {
                    repository.Delete(wantedClass);
                }
                else
                {
                    wantedClass.IsMarkedForDelete = true;
                    wantedClass.MarkedForDeleteOn = DateTime.UtcNow;
                    repository.Update(wantedClass);
                }
                int res = await repository.CommitChangesAsync();
                // Because the links were committed separately, this count covers only the class
                // row, so 1 means the class was deleted or marked.
                return res == 1;
            }
        }

        public async Task<bool> EditAsync(Guid classId, string newClassName)
        {
            if (string.IsNullOrWhiteSpace(newClassName)) 
            {
                return false;
            }
            if(classId == Guid.Empty)
            {
                return false;
            }
            using (IRepository<Class> repository = new RepositoryFactory<Class>().GetRepository())
            {
                Class wantedClass = await repository.FindAsync(c => c.Id == classId);
                if(wantedClass == null)
                {
                    return false;
                }
                // Trimming here means " 5A " is saved as "5A".
                wantedClass.Name = newClassName.Trim();
                repository.Update(wantedClass);
                int res = await repository.CommitChangesAsync();
                return res == 1;
            }
        }

        public async Task<Class> GetAsync(Guid classId)
        {
            if(classId == Guid.Empty)
            {
                return null;
            }
            using (IRepository<Class> repository = new RepositoryFactory<Class>().GetRepository())
            {
                // No IsMarkedForDelete filter is applied, so a soft-deleted class is still
                // returned by id.
                return await repository.FindAsync(c => c.Id == classId);
            }
        }

        public async Task<IEnumerable<Class>> GetClassesAsync()
        {
            using(IRepository<Class> repo = new RepositoryFactory<Class>().GetRepository())
            {
                // Only classes not marked for delete are listed; GetClasses below does the same
                // synchronously.
                return await repo.FindAllAsync(c => c.IsMarkedForDelete == false);
            }
        }

        public IEnumerable<Class> GetClasses()
        {
            using (IRepository<Class> repo = new RepositoryFactory<Class>().GetRepository())
            {
                return repo.FindAll(c => c.IsMarkedForDelete == false);
            }
        }

        public IEnumerable<Class> GetClassesByDate(DateTime from, DateTime to, bool includeDeleted = true)
        {
            using (IRepository<Class> repo = new RepositoryFactory<Class>().GetRepository())
            {
                // The window is whole days: from at 10:00 on day 3 and to on day 5 give _from at
                // midnight of day 3 and an exclusive _to at midnight of day 6.
                DateTime _from = from.Date;
                DateTime _to = to.Date.AddDays(1);
                // A class matches if created before _to and either still active or, with
                // includeDeleted, marked on or after _from; creation has no lower bound, so a
                // MinValue demo class passes that test.
                return repo.FindAll(s => s.CreadedOn < _to && (s.IsMarkedForDelete == false || (includeDeleted && s.MarkedForDeleteOn >= _from)));
            }
        }

        public async Task<bool> GetHasClassesAndStudentsAsync()
        {
            bool hasStudents = false;
            bool hasClasses = false;
            using (IRepository<Class> repo = new RepositoryFactory<Class>().GetRepository())
            {
                // AnyAsync takes no filter, so marked rows count; the result is true only when
                // both the class and student tables have at least one row.
                hasClasses = await repo.AnyAsync();
            }
            using (IRepository<Student> repo = new RepositoryFactory<Student>().GetRepository())
            {
                hasStudents = await repo.AnyAsync();
            }
            return hasClasses && hasStudents;
        }

        public async Task<Class> GenerateDemoClassAsync()
        {
            // CreadedOn = DateTime.MinValue is what makes DeleteAsync hard-delete this class.
            Class demoClass = new Class
            {
                Id = Guid.NewGuid(),
                Name = "Demo Class",
                CreadedOn = DateTime.MinValue,
                YearId = Guid.Empty
            };
            using (IRepository<Class> repo = new RepositoryFactory<Class>().GetRepository())
            {
                repo.Add(demoClass);
                // The commit result is ignored, so the demo class is returned even if nothing was
                // saved.
                await repo.CommitChangesAsync();
            }
            return demoClass;
        }
    }
}
