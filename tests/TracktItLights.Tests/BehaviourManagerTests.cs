/*
 * Drives ISetStudentBehaviour from the test kernel against the test's own database. It checks the
 * results by reading the Student, Event and AppliedBehaviour repositories directly. The first test
 * runs one class through a green, a yellow, a colour clear, a points reset, a detention and an
 * undone red, and each step depends on the points and state the earlier steps left. The second
 * test breaks the seeded behaviours by hand and expects IEditBehaviour to put one back.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Ninject;
using NorleLor.Logic.Functions.Interfaces;
using NorleLor.Logic.IncidentReporting.Interfaces;
using NorleLor.Logic.SyncManagement.Interfaces;
using NorleLor.Models.StandardModels;
using NorleLor.Repository;
using Xunit;

namespace TracktItLights.Tests
{
    /// <summary>
    /// Clearing a colour, resetting the points and undoing the last event through BehaviourManager
    /// </summary>
    public class BehaviourManagerTests : LogicTestFolder
    {
        [Fact]
        public async Task AColourIsClearedThePointsResetAndTheLastEventUndone()
        {
            var teacherId = await RegisterAsync();
            var categories = await SeedAsync();
            var (room, pupils) = await AddClassAsync("7A", "Ann", "Bo");
            var ann = new[] { pupils[0].Id };
            var behaviours = Kernel.Get<ISetStudentBehaviour>();
            // Both pupils get the first green behaviour offered to the class, which gives the
            // point that both are expected to hold in the later assertions.
            await behaviours.SetStudentBehaviourAsync(pupils.Select(p => p.Id).ToArray(), await OfferedAsync(categories[0], room), room.Id, categories[0], teacherId);
            await behaviours.SetStudentBehaviourAsync(ann, await OfferedAsync(categories[2], room), room.Id, categories[2], teacherId);

            await behaviours.ClearStudentColourBehaviourAsync(ann[0], room.Id);

            // Clearing the colour is expected to put Ann's state back to 0 while her stored points
            // stay at 1.
            Assert.Equal(0, (await ReadPupilAsync(ann[0])).State);
            Assert.Equal(1, (await ReadPupilAsync(ann[0])).Points);

            await behaviours.ClearStudentBehaviourAsync(ann, room.Id);
            var afterReset = await Kernel.Get<IGetStudents>().GetClassStudentsAsync(room.Id);
            // CalculateClassStudentPoints writes the points onto the student objects it is given,
            // which is why afterReset itself is read after the call.
            await Kernel.Get<ICalculateStudentState>().CalculateClassStudentPoints(afterReset, room.Id);
            // Only Ann was reset, so she drops to 0 while Bo keeps the 1 from the green.
            Assert.Equal(0, afterReset.Single(s => s.Id == ann[0]).Points);
            Assert.Equal(1, afterReset.Single(s => s.Id == pupils[1].Id).Points);

            // a detention before Bo's own reset no longer counts
            var detention = new Behaviour { Id = Guid.NewGuid(), BehaviourCategoryId = categories[1].Id, Name = "Detention", IsActive = true, IsDetention = true, Points = -1 };
            // The detention is stored straight through the repository, under the second category
            // with -1 points, so that SetStudentStandardDetentionAsync has a behaviour marked
            // IsDetention to apply.
            using (var repo = new RepositoryFactory<Behaviour>().GetRepository())
            {
                repo.Add(detention);
                await repo.CommitChangesAsync();
            }
            await behaviours.SetStudentStandardDetentionAsync(new[] { pupils[1].Id }, detention, room.Id, teacherId);
            await behaviours.ClearStudentBehaviourAsync(new[] { pupils[1].Id }, room.Id);
            var afterBosReset = await Kernel.Get<IGetStudents>().GetClassStudentsAsync(room.Id);
            await Kernel.Get<ICalculateStudentState>().CalculateClassStudentPoints(afterBosReset, room.Id);
            Assert.Equal(0, afterBosReset.Single(s => s.Id == pupils[1].Id).Points);

            // Step-down mode is switched on before the red behaviour is set, and the event that
            // call returns is the id handed to UndoLastEventAsync.
            await Kernel.Get<IStoreApplicationSettings>().StoreBehaviourStepDownModeAsync(true);
            var red = await behaviours.SetStudentBehaviourAsync(ann, await OfferedAsync(categories[3], room), room.Id, categories[3], teacherId);
            await behaviours.UndoLastEventAsync(red.Id);

            using (var events = new RepositoryFactory<Event>().GetRepository())
            using (var applied = new RepositoryFactory<AppliedBehaviour>().GetRepository())
            {
                // Undoing is expected to remove the event and every applied behaviour tied to it,
                // to set Ann's applied behaviour id back to Guid.Empty and to leave no incident
                // report.
                Assert.Null(await events.FindAsync(e => e.Id == red.Id));
                Assert.Empty(await applied.FindAllAsync(a => a.EventId == red.Id));
            }
            Assert.Equal(Guid.Empty, (await ReadPupilAsync(ann[0])).AppliedBehaviourId);
            Assert.Empty(await Kernel.Get<IGetIncidentReports>().GetIncidentReportsAsync());
        }

        [Fact]
        public async Task UpdatingTheSeededBehavioursRetitlesTheOnesAfterAMissingOne()
        {
            await SeedAsync();
            using (var repo = new RepositoryFactory<Behaviour>().GetRepository())
            {
                // One seeded behaviour is deleted and another is given a wrong name and order 5,
                // so UpdateBehavioursAsync has to restore the second one to its seeded title and
                // order 1.
                repo.Delete(await repo.FindAsync(b => b.Id == new Guid("00000000-0000-0000-0000-0000000000A0")));
                var second = await repo.FindAsync(b => b.Id == new Guid("00000000-0000-0000-0000-0000000000A1"));
                second.Name = "An old title";
                second.Order = 5;
                repo.Update(second);
                await repo.CommitChangesAsync();
            }

            Assert.True(await Kernel.Get<IEditBehaviour>().UpdateBehavioursAsync());

            var retitled = (await ReadAllAsync<Behaviour>()).Single(b => b.Id == new Guid("00000000-0000-0000-0000-0000000000A1"));
            Assert.Equal("Sat quietly", retitled.Name);
            Assert.Equal(1, retitled.Order);
        }
    }
}
