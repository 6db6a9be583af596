/*
 * Checks through the logic classes that a pupil's points are kept per class and restart after a
 * clear. One pupil sits in both Maths and Art, green is logged in each, and the points are read
 * back per class.
 */
using System.Linq;
using System.Threading.Tasks;
using Ninject;
using NorleLor.Logic.Functions.Interfaces;
using Xunit;

namespace TracktItLights.Tests
{
    /// <summary>
    /// The rule of the pupils' points that the star of the day and of the week are chosen by, through PointsManager
    /// </summary>
    public class PointsManagerTests : LogicTestFolder
    {
        [Fact]
        public async Task PointsCountInTheirOwnClassAndSinceTheLastReset()
        {
            var teacherId = await RegisterAsync();
            var categories = await SeedAsync();
            var (maths, pupils) = await AddClassAsync("Maths", "Ann");
            var classes = Kernel.Get<IAddClass>();
            var art = await classes.AddAsync("Art");
            // pupils[0] is also added to Art, so the same pupil sits in both classes.
            await classes.AddStudentToClass(art.Id, pupils[0].Id);
            var ann = new[] { pupils[0].Id };
            var green = await OfferedAsync(categories[0], maths);
            var behaviours = Kernel.Get<ISetStudentBehaviour>();

            // Maths gets green, then a clear, then green, so only the green after the clear
            // counts, giving 1. Art gets two greens, giving 2, and the Maths clear does not touch
            // them.
            await behaviours.SetStudentBehaviourAsync(ann, green, maths.Id, categories[0], teacherId);
            await behaviours.ClearStudentBehaviourAsync(ann, maths.Id);
            await behaviours.SetStudentBehaviourAsync(ann, green, maths.Id, categories[0], teacherId);
            await behaviours.SetStudentBehaviourAsync(ann, green, art.Id, categories[0], teacherId);
            await behaviours.SetStudentBehaviourAsync(ann, green, art.Id, categories[0], teacherId);

            var points = Kernel.Get<IGetPupilPoints>();
            Assert.Equal(1, (await points.GetPupilPointsByClassIdAsync(maths.Id)).Single().Points);
            Assert.Equal(2, (await points.GetPupilPointsByClassIdAsync(art.Id)).Single().Points);
        }
    }
}
