using System;
using System.Linq;
using System.Threading.Tasks;
using Ninject;
using NorleLor.Logic.DetentionManagement.Interfaces;
using NorleLor.Logic.Functions.Interfaces;
using NorleLor.Logic.IncidentReporting.Interfaces;
using NorleLor.Logic.SpecialEvents;
using NorleLor.Logic.SyncManagement.Interfaces;
using NorleLor.Models.StandardModels;
using NorleLor.Repository;
using Xunit;

namespace TracktItLights.Tests
{
    /// <summary>
    /// J10 to J13 (logging behaviours and detentions, clearing them, customising them) through BehaviourManager
    /// </summary>
    public class BehaviourManagerTests : LogicTestFolder
    {
        [Fact]
        public async Task J10_ABehaviourIsLoggedOnTwoPupilsAndARedOneMakesIncidentReports()
        {
            var teacherId = await RegisterAsync();
            var categories = await SeedAsync();
            var (room, pupils) = await AddClassAsync("7A", "Ann", "Bo");
            var ids = pupils.Select(p => p.Id).ToArray();

            var green = await OfferedAsync(categories[0], room);
            var behaviours = Kernel.Get<ISetStudentBehaviour>();
            var logged = await behaviours.SetStudentBehaviourAsync(ids, green, room.Id, categories[0], teacherId);

            Assert.Equal(Guid.Parse(teacherId), logged.TeacherId);
            Assert.Equal(room.Id, logged.ClassId);
            using (var repository = new RepositoryFactory<AppliedBehaviour>().GetRepository())
            {
                var applied = await repository.FindAllAsync(a => a.EventId == logged.Id);
                Assert.Equal(ids.OrderBy(i => i), applied.Select(a => a.StudentId).OrderBy(i => i));
                Assert.All(applied, a => Assert.Equal(green.Id, a.BehaviourId));
            }
            Assert.Equal(1, (await ReadPupilAsync(ids[1])).Points);

            var red = await OfferedAsync(categories[3], room);
            await behaviours.SetStudentBehaviourAsync(ids, red, room.Id, categories[3], teacherId);

            Assert.Equal(3, (await ReadPupilAsync(ids[0])).State);
            var reports = (await Kernel.Get<IGetIncidentReports>().GetIncidentReportsAsync()).ToArray();
            Assert.Equal(ids.OrderBy(i => i), reports.Select(r => r.PupilId).OrderBy(i => i));
            Assert.Equal("Ann Lee", reports.Single(r => r.PupilId == ids[0]).Name);
        }

        [Fact]
        public async Task J11_AStandardDetentionAndAGroupDetentionOnAChosenDayAreBooked()
        {
            var teacherId = await RegisterAsync();
            var (room, pupils) = await AddClassAsync("7A", "Ann", "Bo");
            var detention = new Behaviour { Id = Guid.NewGuid(), Name = "Detention", IsDetention = true, IsActive = true };
            var group = new BehaviourDetentionGroup { Id = Guid.NewGuid(), BehaviourId = detention.Id, Name = "After school", IsDaySelection = true, IsLunchAfternoonSelection = true };
            await Kernel.Get<IStoreApplicationSettings>().StoreDetentionGroupsAsync(new[] { group });
            var day = new DateTime(2027, 1, 13);
            var behaviours = Kernel.Get<ISetStudentBehaviour>();

            var standard = await behaviours.SetStudentStandardDetentionAsync(new[] { pupils[0].Id }, detention, room.Id, teacherId);
            var offered = (await Kernel.Get<IGetBehaviours>().GetDetentionGroupsAsync(detention.Id)).Single();
            var booked = await behaviours.SetStudentDetentionAsync(new[] { pupils[1].Id }, offered, detention, room.Id, teacherId, day, true);

            Assert.True(standard.IsDetention && booked.IsDetention);
            using (var repository = new RepositoryFactory<AppliedDetention>().GetRepository())
            {
                Assert.Equal(Guid.Empty, (await repository.FindAsync(d => d.EventId == standard.Id)).DetentionGroupId);
                var afterSchool = await repository.FindAsync(d => d.EventId == booked.Id);
                Assert.Equal(pupils[1].Id, afterSchool.StudentId);
                Assert.True(afterSchool.IsAfternoon && !afterSchool.IsLunch);
            }
            Assert.Equal(new[] { day }, await Kernel.Get<IGetPupilBookedDetentions>()
                .GetPupilsBookedDetentionDatesFromLocalDataAsync(pupils.Select(p => p.Id), group.Id));
        }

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
