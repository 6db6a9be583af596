using System;
using System.Linq;
using System.Threading.Tasks;
using NorleLor.Models.IncidentReporting;
using Xunit;

namespace TracktItLights.Tests
{
    /// <summary>
    /// J16: the local incident reports that red behaviours make, through IncidentReportingManager
    /// </summary>
    public class IncidentReportingManagerTests : LogicTestFolder
    {
        [Fact]
        public async Task J16_ALocalReportIsSavedCompletedAndDeleted()
        {
            var teacherId = await RegisterAsync();
            var categories = await SeedAsync();
            var (room, pupils) = await AddClassAsync("7A", "Ann");
            var red = await OfferedAsync(categories[3], room);
            await BehaviourManager.SetStudentBehaviourAsync(new[] { pupils[0].Id }, red, room.Id, categories[3], teacherId);
            var report = (await IncidentReportingManager.GetIncidentReportsAsync()).Single();

            Assert.True(await IncidentReportingManager.PupilExists(report));
            var log = await IncidentReportingManager.GenerateEventLog(report);
            Assert.Equal(red.Name, log.BehaviourName);
            Assert.Equal("Ann Lee", log.StudentName);

            var location = Guid.NewGuid();
            report.Location = location;
            report.Comment = IncidentReportingManager.CommentsToJson(new IncidentReportComments { IncidentComment = "Threw a chair" });
            Assert.True(await IncidentReportingManager.SaveIncidentReportAsync(report));
            Assert.True(await IncidentReportingManager.CompleteIncidentReport(report.Id));

            var saved = (await IncidentReportingManager.GetIncidentReportsAsync()).Single();
            Assert.Equal(location, saved.Location);
            Assert.Equal("Threw a chair", IncidentReportingManager.GetCommentsFromJason(saved.Comment).IncidentComment);
            Assert.True(saved.IsComplete);

            await IncidentReportingManager.DeleteReportAsync(report.Id);
            Assert.Empty(await IncidentReportingManager.GetIncidentReportsAsync());
        }

        [Fact]
        public async Task TheLeadUpListsTheDaysEarlierBehavioursButNotTheClears()
        {
            var teacherId = await RegisterAsync();
            var categories = await SeedAsync();
            var (room, pupils) = await AddClassAsync("7A", "Ann");
            var ann = new[] { pupils[0].Id };
            var yellow = await OfferedAsync(categories[2], room);
            await BehaviourManager.SetStudentBehaviourAsync(ann, yellow, room.Id, categories[2], teacherId);
            await BehaviourManager.ClearStudentColourBehaviourAsync(ann[0], room.Id);
            await BehaviourManager.SetStudentBehaviourAsync(ann, await OfferedAsync(categories[3], room), room.Id, categories[3], teacherId);

            var report = (await IncidentReportingManager.GetIncidentReportsAsync()).Single();
            var leadUp = (await new NorleLor.Logic.IncidentReporting.IncidentDetails(AuthenticationManager, UserRepositoryFactory).GetLeadUpDetails(report)).ToArray();

            Assert.Equal(yellow.Name, leadUp.Single().BehaviourName);
            Assert.Equal(categories[2].Name, leadUp.Single().CategoryName);
        }
    }
}
