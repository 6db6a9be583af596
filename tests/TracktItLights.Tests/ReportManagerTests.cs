/*
 * Sets up a teacher, the behaviour categories and a class through the LogicTestFolder helpers,
 * logs behaviours through ISetStudentBehaviour, and moves each event to a chosen time with
 * MoveEventAsync. It then reads the pie, bar, spline and event-log reports from the Ninject
 * kernel. The first test checks what each figure counts for one day. The second checks which
 * events each date range lets in, how a long spline range groups days, and which classes
 * GetClassesByDate returns around a deletion. Reports are read only after every MoveEventAsync has
 * finished.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Ninject;
using NorleLor.Logic.Functions.Interfaces;
using NorleLor.Logic.Reporting.Interfaces;
using Xunit;

namespace TracktItLights.Tests
{
    /// <summary>
    /// The pie, bar, spline and event-log figures of ReportManager for logged behaviours, and the date ranges they keep to
    /// </summary>
    public class ReportManagerTests : LogicTestFolder
    {
        /// <summary>
        /// A fixed Wednesday from which every date in both tests is derived; the Saturday and the
        /// earlier days are offsets from it.
        /// </summary>
        private static readonly DateTime Wednesday = new DateTime(2026, 12, 9);

        [Fact]
        public async Task TheFiguresCountTheLoggedBehaviours()
        {
            var teacherId = await RegisterAsync();
            var categories = await SeedAsync();
            var (room, pupils) = await AddClassAsync("7A", "Ann", "Bo");
            var behaviours = Kernel.Get<ISetStudentBehaviour>();
            // Four events: category 0 on both pupils, category 2 on Bo, category 3 on Ann, and a
            // clear of Ann's colour.
            var logged = new[]
            {
                await behaviours.SetStudentBehaviourAsync(pupils.Select(p => p.Id).ToArray(), await OfferedAsync(categories[0], room), room.Id, categories[0], teacherId),
                await behaviours.SetStudentBehaviourAsync(new[] { pupils[1].Id }, await OfferedAsync(categories[2], room), room.Id, categories[2], teacherId),
                await behaviours.SetStudentBehaviourAsync(new[] { pupils[0].Id }, await OfferedAsync(categories[3], room), room.Id, categories[3], teacherId),
                await behaviours.ClearStudentColourBehaviourAsync(pupils[0].Id, room.Id)
            };
            // at local noon: the day spline counts the school hours in local time
            for (var i = 0; i < logged.Length; i++)
            {
                // Events are placed one minute apart from local noon. The Wednesday has an
                // unspecified Kind, so ToUniversalTime treats it as local time.
                await MoveEventAsync(logged[i].Id, Wednesday.AddHours(12).AddMinutes(i).ToUniversalTime());
            }

            // The start and end are the same Wednesday, so each report covers that one day.
            var pie = (await Kernel.Get<IPieReport>().GetPieReport(Wednesday, Wednesday, room, Guid.Empty)).ToDictionary(p => p.Title, p => p.Value);
            var bars = (await Kernel.Get<IChartReport>().GetBarChart(Wednesday, Wednesday, room, Guid.Empty)).ToArray();
            var spline = (await Kernel.Get<ISplineReport>().GenerateSplineChartData(Wednesday, Wednesday, room, new Guid[0], true, Guid.Empty)).ToArray();
            var log = (await Kernel.Get<IEventLog>().GetEventLogAsync(Wednesday, Wednesday, room.Id, new Guid[0])).ToArray();

            Assert.Equal(categories.Select(c => c.Name).OrderBy(n => n), pie.Keys.OrderBy(n => n));
            // The counts follow category order: 2 for category 0 (one event on two pupils), 0 for
            // category 1, and 1 each for categories 2 and 3. The clear event adds to none of them.
            Assert.Equal(new[] { 2, 0, 1, 1 }, categories.Select(c => pie[c.Name]));

            // Exactly one bar item has a non-zero total, and it must be the last item of the last
            // group.
            var counted = bars.SelectMany(g => g.BarItems).Single(b => b.Positive.Sum() + b.Negative.Sum() > 0);
            Assert.Same(counted, bars.Last().BarItems.Last());
            // The positive side holds category 0's two. The negative side lists categories 1 to 3
            // in order (0, 1, 1) with those three categories' colours.
            Assert.Equal(new[] { 2 }, counted.Positive);
            Assert.Equal(new[] { 0, 1, 1 }, counted.Negative);
            Assert.Equal(categories.Skip(1).Select(c => c.Colour), counted.NColours);

            // A one-day spline has 18 points, and at least one point counts the noon events.
            Assert.Equal(18, spline.Length);
            Assert.Contains(spline, s => s.Item3 > 0);

            // Ann has rows for categories 0 and 3, and Bo for categories 0 and 2, so the clear
            // adds no row. The two positive rows are the category 0 entries.
            Assert.Equal(new[] { "Ann Lee", "Ann Lee", "Bo Lee", "Bo Lee" }, log.Select(l => l.StudentName).OrderBy(n => n));
            Assert.Equal(2, log.Count(l => l.IsPositive));
        }

        [Fact]
        public async Task ReportsKeepToTheirDatesAndToSchoolDays()
        {
            var teacherId = await RegisterAsync();
            var categories = await SeedAsync();
            var (room, pupils) = await AddClassAsync("7A", "Ann");
            var ann = new[] { pupils[0].Id };
            var saturday = Wednesday.AddDays(3);
            // green on the Wednesday, orange on the Saturday, yellow before and red within the four weeks a short range reaches back
            var days = new[] { Wednesday, saturday, Wednesday.AddDays(-37), Wednesday.AddDays(-22) };
            var behaviours = Kernel.Get<ISetStudentBehaviour>();
            for (var i = 0; i < days.Length; i++)
            {
                // Category i goes with days[i], so the reports can tell each day apart by its
                // category.
                var logged = await behaviours.SetStudentBehaviourAsync(ann, await OfferedAsync(categories[i], room), room.Id, categories[i], teacherId);
                await MoveEventAsync(logged.Id, days[i].AddHours(12));
            }

            var eventLog = Kernel.Get<IEventLog>();
            var fourWeeks = await eventLog.GetEventLogAsync(Wednesday, saturday, room.Id, new Guid[0]);
            var oneDay = await eventLog.GetEventLogAsync(Wednesday, Wednesday, room.Id, new Guid[0]);
            var pupilPie = await Kernel.Get<IPieReport>().GetPieReport(Wednesday, saturday, ann, Guid.Empty);

            // The Wednesday-to-Saturday range returns orders 0 and 3: the Wednesday event and the
            // one 22 days earlier. The Saturday event and the one 37 days earlier are not listed.
            Assert.Equal(new[] { 0, 3 }, fourWeeks.Select(l => l.CategoryOrder).OrderBy(o => o));
            Assert.Equal(categories[0].Id, oneDay.Single().CategoryId);
            // Over the same range, the pupil pie counts only the Wednesday's category 0 event, not
            // the red one from 22 days earlier that the event log includes.
            Assert.Equal(new[] { 1, 0, 0, 0 }, categories.Select(c => pupilPie.Single(p => p.Title == c.Name).Value));

            // a range of over four weeks counts each week's days together: green on the Tuesday and on the Wednesday
            var tuesday = await behaviours.SetStudentBehaviourAsync(ann, await OfferedAsync(categories[0], room), room.Id, categories[0], teacherId);
            await MoveEventAsync(tuesday.Id, Wednesday.AddDays(-1).AddHours(12));
            var weeks = await Kernel.Get<ISplineReport>().GenerateSplineChartData(Wednesday.AddDays(-60), Wednesday, room, new Guid[0], true, categories[0].Id, true);
            // The Tuesday and the Wednesday fall in one week, so the highest weekly value is twice
            // the behaviour's points; at 5 points that is 10.
            Assert.Equal(2 * (await OfferedAsync(categories[0], room)).Points, weeks.Max(w => w.Item3));

            // the classes of a range: none made after it, and one deleted in it only when asked for
            var getClasses = Kernel.Get<IGetClasses>();
            Assert.Empty(getClasses.GetClassesByDate(Wednesday.AddDays(-7), Wednesday.AddDays(-1)));
            Assert.True(await Kernel.Get<IDeleteClass>().DeleteAsync(room.Id));
            Assert.Single(getClasses.GetClassesByDate(Wednesday, DateTime.UtcNow));
            // Passing false as the third argument drops the deleted class that the two-argument
            // call still returned.
            Assert.Empty(getClasses.GetClassesByDate(Wednesday, DateTime.UtcNow, false));
        }
    }
}
