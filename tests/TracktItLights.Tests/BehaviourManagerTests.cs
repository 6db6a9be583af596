using System.Linq;
using System.Threading.Tasks;
using Ninject;
using NorleLor.Logic.Functions.Interfaces;
using NorleLor.Logic.IncidentReporting.Interfaces;
using NorleLor.Models.StandardModels;
using NorleLor.Repository;
using Xunit;

namespace TracktItLights.Tests
{
    /// <summary>
    /// J12 (clearing a colour, resetting the points, undoing the last event) through BehaviourManager
    /// </summary>
    public class BehaviourManagerTests : LogicTestFolder
    {
        [Fact]
        public async Task J12_AColourIsClearedThePointsResetAndTheLastEventUndone()
        {
            var teacherId = await RegisterAsync();
            var categories = await SeedAsync();
            var (room, pupils) = await AddClassAsync("7A", "Ann");
            var ann = new[] { pupils[0].Id };
            var behaviours = Kernel.Get<ISetStudentBehaviour>();
            await behaviours.SetStudentBehaviourAsync(ann, await OfferedAsync(categories[0], room), room.Id, categories[0], teacherId);
            await behaviours.SetStudentBehaviourAsync(ann, await OfferedAsync(categories[2], room), room.Id, categories[2], teacherId);

            await behaviours.ClearStudentColourBehaviourAsync(ann[0], room.Id);

            Assert.Equal(0, (await ReadPupilAsync(ann[0])).State);
            Assert.Equal(1, (await ReadPupilAsync(ann[0])).Points);

            await behaviours.ClearStudentBehaviourAsync(ann, room.Id);
            var afterReset = await Kernel.Get<IGetStudents>().GetClassStudentsAsync(room.Id);
            await Kernel.Get<ICalculateStudentState>().CalculateClassStudentPoints(afterReset, room.Id);
            Assert.Equal(0, afterReset.Single().Points);

            var red = await behaviours.SetStudentBehaviourAsync(ann, await OfferedAsync(categories[3], room), room.Id, categories[3], teacherId);
            await behaviours.UndoLastEventAsync(red.Id);

            using (var events = new RepositoryFactory<Event>().GetRepository())
            using (var applied = new RepositoryFactory<AppliedBehaviour>().GetRepository())
            {
                Assert.Null(await events.FindAsync(e => e.Id == red.Id));
                Assert.Empty(await applied.FindAllAsync(a => a.EventId == red.Id));
            }
            Assert.Empty(await Kernel.Get<IGetIncidentReports>().GetIncidentReportsAsync());
        }
    }
}
