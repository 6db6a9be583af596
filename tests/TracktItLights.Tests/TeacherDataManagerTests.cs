/*
 * Tests the teacher-data store step of the sync against a real database in the test's own folder,
 * using the store taken from the kernel. Each test stores one batch, then stores a second batch
 * over it, then reads whole tables back through the repository to check what was kept. The first
 * test covers classes and pupils, including a value set locally between the two stores. The second
 * covers events, applied behaviours and detentions, first merged and then replaced when the flag
 * is passed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Ninject;
using NorleLor.Logic.SyncManagement.Interfaces;
using NorleLor.Models.StandardModels;
using NorleLor.Repository;
using Xunit;

namespace TracktItLights.Tests
{
    /// <summary>
    /// The downloaded teacher data (the store step of the sync) through TeacherDataManager
    /// </summary>
    public class TeacherDataManagerTests : TestFolder
    {
        [Fact]
        public async Task StoringReplacesTheClassesAndCheckingKeepsThePupilsInStep()
        {
            var store = Kernel.Get<IStoreTeacherData>();
            var ann = new Student { Id = Guid.NewGuid(), FirstName = "Ann", LastName = "Lee" };
            var bo = new Student { Id = Guid.NewGuid(), FirstName = "Bo", LastName = "Lee" };
            // The second store must replace the first, since afterwards the class table is
            // expected to hold only 7A.
            await store.StoreClassesAsync(new[] { new Class { Id = Guid.NewGuid(), Name = "Old" } });
            await store.StoreClassesAsync(new[] { new Class { Id = Guid.NewGuid(), Name = "7A", CohortId = 7 } });
            await store.StorePupilsAsync(new[] { ann, bo });
            // Points are set straight through the repository, outside the store, so the later
            // check can show that a re-downloaded pupil keeps a local value its download does not
            // carry.
            using (var repository = new RepositoryFactory<Student>().GetRepository())
            {
                var stored = await repository.FindAsync(s => s.Id == ann.Id);
                stored.Points = 5;
                await repository.CommitChangesAsync();
            }

            var cy = new Student { Id = Guid.NewGuid(), FirstName = "Cy", LastName = "Fox" };
            // Ann comes back renamed Anne and Bo is missing, so the check must update Ann in place
            // and remove Bo; the null call that follows must change nothing.
            await store.StoreAndCheckPupilsAsync(new[] { new Student { Id = ann.Id, FirstName = "Anne", LastName = "Lee" }, cy });
            await store.StoreAndCheckPupilsAsync(null);

            Assert.Equal(7, (await ReadAllAsync<Class>()).Single().CohortId);
            var pupils = (await ReadAllAsync<Student>()).OrderBy(s => s.FirstName).ToArray();
            Assert.Equal(new[] { "Anne", "Cy" }, pupils.Select(s => s.FirstName));
            // After ordering by first name, pupils[0] is Anne, whose Points must still be 5.
            Assert.Equal(5, pupils[0].Points);
        }

        [Fact]
        public async Task EventsComeBeforeTheirBehavioursAndReplaceTheirDayOnlyWhenAsked()
        {
            var store = Kernel.Get<IStoreTeacherData>();
            var day = new DateTime(2026, 12, 9, 12, 0, 0);
            var local = new Event { Id = Guid.NewGuid(), Time = day };
            var downloaded = new Event { Id = Guid.NewGuid(), Time = day.AddHours(1) };
            var pupilId = Guid.NewGuid();
            await store.StoreEventsAsync(new[] { local });
            await store.StoreAppliedBehavioursAsync(new[] { new AppliedBehaviour { Id = Guid.NewGuid(), EventId = local.Id, StudentId = pupilId } });

            // Storing local again beside downloaded must not duplicate it, so two events are
            // expected.
            await store.StoreEventsAsync(new[] { local, downloaded });
            var applied = new AppliedBehaviour { Id = Guid.NewGuid(), EventId = downloaded.Id, Event = downloaded, StudentId = pupilId };
            var orphan = new AppliedBehaviour { Id = Guid.NewGuid(), EventId = Guid.NewGuid(), StudentId = pupilId };
            // orphan refers to an event that was never stored, so only applied joins the earlier
            // behaviour, giving two.
            await store.StoreAppliedBehavioursAsync(new[] { applied, orphan });
            await store.StoreAppliedDetentionsAsync(new[] { new AppliedDetention { Id = Guid.NewGuid(), EventId = downloaded.Id, StudentId = pupilId, SelectedDate = day } });

            Assert.Equal(2, (await ReadAllAsync<Event>()).Length);
            Assert.Equal(2, (await ReadAllAsync<AppliedBehaviour>()).Length);
            Assert.Single(await ReadAllAsync<AppliedDetention>());

            // With the flag, local goes even though it is not in the list, and its behaviour goes
            // too, so only the downloaded event and behaviour remain.
            await store.StoreEventsAsync(new[] { downloaded }, true);
            await store.StoreAppliedBehavioursAsync(new[] { applied }, true);

            Assert.Equal(new[] { downloaded.Id }, (await ReadAllAsync<Event>()).Select(e => e.Id));
            Assert.Equal(new[] { applied.Id }, (await ReadAllAsync<AppliedBehaviour>()).Select(a => a.Id));
        }
    }
}
