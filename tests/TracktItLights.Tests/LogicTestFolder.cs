using System;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using Ninject;
using NorleLor.Logic.Functions.Interfaces;
using NorleLor.Models.StandardModels;
using NorleLor.Repository;

namespace TracktItLights.Tests
{
    /// <summary>
    /// The test's own database with a registered free teacher, seeded behaviours and a class of pupils when a test asks for
    /// them, made through the logic classes of the test's kernel
    /// </summary>
    public abstract class LogicTestFolder : TestFolder
    {
        /// <summary>
        /// Registers the free teacher "ann" (password "apple", first pet "Rex") and gives the local user id, which is the teacher id
        /// </summary>
        protected Task<string> RegisterAsync()
        {
            return Kernel.Get<ICreateUser>().CreateUserAsync("ann", "ann@school.example", "Hill School", Secure("apple"),
                new[] { "First pet?" }, new[] { "Rex" });
        }

        /// <summary>
        /// Seeds the default behaviours and gives the categories: green (0), orange (1), yellow (2), red (3)
        /// </summary>
        protected async Task<BehaviourCategory[]> SeedAsync()
        {
            var behaviours = Kernel.Get<IGetBehaviourCategories>();
            await behaviours.SetupAsync();
            // Ordering by Order is what fixes indices 0 to 3. The order the categories are read in
            // is not relied on.
            return (await behaviours.GetCategoriesAsync()).OrderBy(c => c.Order).ToArray();
        }

        /// <summary>
        /// Adds a local class with the named pupils in it
        /// </summary>
        protected async Task<(Class Class, Student[] Pupils)> AddClassAsync(string name, params string[] pupilNames)
        {
            var classes = Kernel.Get<IAddClass>();
            var students = Kernel.Get<IAddStudent>();
            var newClass = await classes.AddAsync(name);
            var pupils = new Student[pupilNames.Length];

            for (var i = 0; i < pupilNames.Length; i++)
            {
                // Every pupil gets no middle names and the last name "Lee", so Ann's event log
                // names her "Ann Lee".
                pupils[i] = await students.AddAsync(pupilNames[i], string.Empty, "Lee");
                // Each pupil joins the class as soon as it is made, so the pupils line up with
                // pupilNames by index.
                await classes.AddStudentToClass(newClass.Id, pupils[i].Id);
            }

            return (newClass, pupils);
        }

        /// <summary>
        /// The first active behaviour of the category that the class is offered
        /// </summary>
        protected async Task<Behaviour> OfferedAsync(BehaviourCategory category, Class inClass)
        {
            // Filtered by the class's cohort. First throws if the class is offered no active
            // behaviour of the category.
            return (await Kernel.Get<IGetBehaviours>().GetActiveBehavioursAsync(category.Id, inClass.CohortId)).OrderBy(b => b.Order).First();
        }

        protected static async Task<Student> ReadPupilAsync(Guid id)
        {
            // The await sits inside the using, so the repository is disposed only after the find
            // has finished.
            using (var repository = new RepositoryFactory<Student>().GetRepository())
            {
                return await repository.FindAsync(s => s.Id == id);
            }
        }

        /// <summary>
        /// Moves the time of a logged event (the logic stamps events with the present time)
        /// </summary>
        protected static async Task MoveEventAsync(Guid eventId, DateTime time)
        {
            using (var repository = new RepositoryFactory<Event>().GetRepository())
            {
                // If no event has the id, e is null and the next line throws.
                var e = await repository.FindAsync(x => x.Id == eventId);
                e.Time = time;
                repository.Update(e);
                await repository.CommitChangesAsync();
            }
        }
    }
}
