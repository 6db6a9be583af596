using System;
using System.Linq;
using System.Threading.Tasks;
using Ninject;
using NorleLor.Logic.Functions.Interfaces;
using NorleLor.Logic.IncidentReporting.Interfaces;
using NorleLor.Logic.SpecialEvents;
using NorleLor.Models.StandardModels;
using NorleLor.Repository;
using Xunit;

namespace TracktItLights.Tests
{
    /// <summary>
    /// J12 and J13 (clearing behaviours, customising them) through BehaviourManager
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
            var students = Kernel.Get<IGetStudents>();
            await behaviours.SetStudentBehaviourAsync(ann, await OfferedAsync(categories[0], room), room.Id, categories[0], teacherId);
            await behaviours.SetStudentBehaviourAsync(ann, await OfferedAsync(categories[2], room), room.Id, categories[2], teacherId);

            await behaviours.ClearStudentColourBehaviourAsync(ann[0], room.Id);

            Assert.Equal(0, (await ReadPupilAsync(ann[0])).State);
            Assert.Equal((uint)0xFFFFFF, (await students.GetStudentStatusAsync(ann)).Single().Item2);
            Assert.Equal(1, (await ReadPupilAsync(ann[0])).Points);

            await behaviours.ClearStudentBehaviourAsync(ann, room.Id);
            var afterReset = await students.GetClassStudentsAsync(room.Id);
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

        [Fact]
        public async Task J13_TheSeededDefaultsAreOfferedUntilOneIsSwitchedOff()
        {
            var categories = await SeedAsync();
            var (room, _) = await AddClassAsync("7A");
            var behaviours = Kernel.Get<IGetBehaviourCategories>();
            var greens = (await behaviours.GetBehavioursAsync(categories[0].Id)).ToArray();

            Assert.Equal(new[] { 0, 1, 2, 3 }, categories.Select(c => c.Order));
            Assert.Equal(9, greens.Length);
            Assert.Contains(greens, b => SpecialBehaviourIds.Ids.Contains(b.Id));

            var switchedOff = greens.First();
            switchedOff.IsActive = false;
            Assert.True(await behaviours.SetBehavioursAsync(new[] { switchedOff }));

            var offered = await behaviours.GetActiveBehavioursAsync(categories[0].Id, room.CohortId);
            Assert.Equal(8, offered.Count());
            Assert.DoesNotContain(offered, b => b.Id == switchedOff.Id);
            Assert.Equal(9, (await behaviours.GetBehavioursAsync(categories[0].Id)).Count());
        }
    }
}
