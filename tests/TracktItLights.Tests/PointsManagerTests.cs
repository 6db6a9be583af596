using System.Linq;
using System.Threading.Tasks;
using Ninject;
using NorleLor.Logic.Functions.Interfaces;
using NorleLor.Logic.SpecialEvents;
using Xunit;

namespace TracktItLights.Tests
{
    /// <summary>
    /// J20: the pupils' points that the star of the day and of the week are chosen by, through PointsManager
    /// </summary>
    public class PointsManagerTests : LogicTestFolder
    {
        [Fact]
        public async Task J20_EachPupilOfTheClassHasThePointsOfTheirBehaviours()
        {
            var teacherId = await RegisterAsync();
            var categories = await SeedAsync();
            var (room, pupils) = await AddClassAsync("7A", "Ann", "Bo", "Cy");
            var star = (await Kernel.Get<IGetBehaviours>().GetBehavioursAsync(categories[0].Id)).Single(b => SpecialBehaviourIds.Ids.Contains(b.Id));
            var behaviours = Kernel.Get<ISetStudentBehaviour>();
            await behaviours.SetStudentBehaviourAsync(new[] { pupils[0].Id, pupils[1].Id }, await OfferedAsync(categories[0], room), room.Id, categories[0], teacherId);
            await behaviours.SetStudentBehaviourAsync(new[] { pupils[0].Id }, star, room.Id, categories[0], teacherId);
            await behaviours.SetStudentBehaviourAsync(new[] { pupils[1].Id }, await OfferedAsync(categories[3], room), room.Id, categories[3], teacherId);

            var points = (await Kernel.Get<IGetPupilPoints>().GetPupilPointsMyClassIdAsync(room.Id)).ToDictionary(p => p.Id, p => p.Points);

            Assert.Equal(new[] { 11, 1, 0 }, pupils.Select(p => points[p.Id]));
        }

        [Fact]
        public async Task PointsCountInTheirOwnClassAndSinceTheLastReset()
        {
            var teacherId = await RegisterAsync();
            var categories = await SeedAsync();
            var (maths, pupils) = await AddClassAsync("Maths", "Ann");
            var classes = Kernel.Get<IAddClass>();
            var art = await classes.AddAsync("Art");
            await classes.AddStudentToClass(art.Id, pupils[0].Id);
            var ann = new[] { pupils[0].Id };
            var green = await OfferedAsync(categories[0], maths);
            var behaviours = Kernel.Get<ISetStudentBehaviour>();

            await behaviours.SetStudentBehaviourAsync(ann, green, maths.Id, categories[0], teacherId);
            await behaviours.ClearStudentBehaviourAsync(ann, maths.Id);
            await behaviours.SetStudentBehaviourAsync(ann, green, maths.Id, categories[0], teacherId);
            await behaviours.SetStudentBehaviourAsync(ann, green, art.Id, categories[0], teacherId);
            await behaviours.SetStudentBehaviourAsync(ann, green, art.Id, categories[0], teacherId);

            var points = Kernel.Get<IGetPupilPoints>();
            Assert.Equal(1, (await points.GetPupilPointsMyClassIdAsync(maths.Id)).Single().Points);
            Assert.Equal(2, (await points.GetPupilPointsMyClassIdAsync(art.Id)).Single().Points);
        }
    }
}
