/*
 * Logs behaviours through ISetStudentBehaviour and checks a pupil's light state and star flag in
 * two ways: as stored on the pupil by ReadPupilAsync, and as recomputed by ICalculateStudentState
 * on a freshly read copy. The first test covers the step-down that a positive behaviour makes, and
 * the setting that switches it off. The second covers a star behaviour, picked from the active
 * category 0 behaviours by its id in SpecialBehaviourIds.Ids.
 */
using System.Linq;
using System.Threading.Tasks;
using Ninject;
using NorleLor.Logic.Functions.Interfaces;
using NorleLor.Logic.SpecialEvents;
using NorleLor.Logic.SyncManagement.Interfaces;
using NorleLor.Models.StandardModels;
using Xunit;

namespace TracktItLights.Tests
{
    /// <summary>
    /// The rules of the lights that a class's pupils are shown with: step-down and stars
    /// </summary>
    public class StudentStateTests : LogicTestFolder
    {
        /// <summary>
        /// Reads a fresh copy so the calculation starts from what is stored. It returns that copy
        /// after CalculateCurrentStudentState has set its fields, leaving the passed pupil object
        /// as it was.
        /// </summary>
        private async Task<Student> CalculateStateAsync(Student pupil, Class room, BehaviourCategory[] categories)
        {
            var fresh = await ReadPupilAsync(pupil.Id);
            await Kernel.Get<ICalculateStudentState>().CalculateCurrentStudentState(fresh, categories, room.Id);
            return fresh;
        }

        [Fact]
        public async Task APositiveBehaviourStepsTheLightDownUnlessStepDownIsSwitchedOff()
        {
            var teacherId = await RegisterAsync();
            var categories = await SeedAsync();
            var (room, pupils) = await AddClassAsync("7A", "Ann", "Bo");
            var green = await OfferedAsync(categories[0], room);
            var red = await OfferedAsync(categories[3], room);
            var behaviours = Kernel.Get<ISetStudentBehaviour>();

            // Red, then green twice: with step-down on, Ann ends at state 1, both as stored and as
            // recalculated.
            await behaviours.SetStudentBehaviourAsync(new[] { pupils[0].Id }, red, room.Id, categories[3], teacherId);
            await behaviours.SetStudentBehaviourAsync(new[] { pupils[0].Id }, green, room.Id, categories[0], teacherId);
            await behaviours.SetStudentBehaviourAsync(new[] { pupils[0].Id }, green, room.Id, categories[0], teacherId);

            Assert.Equal(1, (await ReadPupilAsync(pupils[0].Id)).State);
            Assert.Equal(1, (await CalculateStateAsync(pupils[0], room, categories)).State);

            // Storing true switches step-down off. Bo gets red then green and stays at state 3.
            await Kernel.Get<IStoreApplicationSettings>().StoreBehaviourStepDownModeAsync(true);
            await behaviours.SetStudentBehaviourAsync(new[] { pupils[1].Id }, red, room.Id, categories[3], teacherId);
            await behaviours.SetStudentBehaviourAsync(new[] { pupils[1].Id }, green, room.Id, categories[0], teacherId);

            Assert.Equal(3, (await CalculateStateAsync(pupils[1], room, categories)).State);
        }

        [Fact]
        public async Task AStarClearsTheLightAndLastsUntilTheNextNegativeBehaviour()
        {
            var teacherId = await RegisterAsync();
            var categories = await SeedAsync();
            var (room, pupils) = await AddClassAsync("7A", "Ann");
            var ann = new[] { pupils[0].Id };
            // The star is the one active category 0 behaviour whose id is in
            // SpecialBehaviourIds.Ids. Single fails if there are none or several.
            var star = (await Kernel.Get<IGetBehaviours>().GetActiveBehavioursAsync(categories[0].Id, room.CohortId)).Single(b => SpecialBehaviourIds.Ids.Contains(b.Id));
            var behaviours = Kernel.Get<ISetStudentBehaviour>();

            // A category 2 event first, so the star has a light to clear.
            await behaviours.SetStudentBehaviourAsync(ann, await OfferedAsync(categories[2], room), room.Id, categories[2], teacherId);
            await behaviours.SetStudentBehaviourAsync(ann, star, room.Id, categories[0], teacherId);
            await behaviours.SetStudentBehaviourAsync(ann, await OfferedAsync(categories[0], room), room.Id, categories[0], teacherId);

            var starred = await ReadPupilAsync(ann[0]);
            Assert.True(starred.IsStar);
            Assert.Equal(0, starred.State);
            // After the category 2 event, the star and a category 0 event, Ann is at state 0 with
            // 11 points.
            Assert.Equal(11, starred.Points);
            Assert.True((await CalculateStateAsync(pupils[0], room, categories)).IsStar);

            // A category 1 behaviour ends the star. The flag is false both stored and
            // recalculated, and the state becomes 1.
            await behaviours.SetStudentBehaviourAsync(ann, await OfferedAsync(categories[1], room), room.Id, categories[1], teacherId);

            Assert.False((await ReadPupilAsync(ann[0])).IsStar);
            var calculated = await CalculateStateAsync(pupils[0], room, categories);
            Assert.False(calculated.IsStar);
            Assert.Equal(1, calculated.State);
        }
    }
}
