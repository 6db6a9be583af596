/*
 * Makes incident reports the way the logic does, by setting a red behaviour on a pupil, then
 * reads, edits, completes and deletes them through IGetIncidentReports and IGetIncidentDetails.
 * Each test expects exactly one report and takes it with Single. The second test checks that the
 * lead-up drawn from the pupil's earlier events keeps the behaviours and leaves out the colour
 * clears.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Ninject;
using NorleLor.Logic.Functions.Interfaces;
using NorleLor.Logic.IncidentReporting.Interfaces;
using NorleLor.Models.IncidentReporting;
using NorleLor.Models.StandardModels;
using NorleLor.Repository;
using Xunit;

namespace TracktItLights.Tests
{
    /// <summary>
    /// The local incident reports that red behaviours make, through IncidentReportingManager
    /// </summary>
    public class IncidentReportingManagerTests : LogicTestFolder
    {
        [Fact]
        public async Task ALocalReportIsSavedCompletedAndDeleted()
        {
            var teacherId = await RegisterAsync();
            var categories = await SeedAsync();
            var (room, pupils) = await AddClassAsync("7A", "Ann");
            var red = await OfferedAsync(categories[3], room);
            // Setting the red behaviour is what creates the report read below.
            await Kernel.Get<ISetStudentBehaviour>().SetStudentBehaviourAsync(new[] { pupils[0].Id }, red, room.Id, categories[3], teacherId);
            var reports = Kernel.Get<IGetIncidentReports>();
            var report = (await reports.GetIncidentReportsAsync()).Single();

            Assert.True(await reports.PupilExists(report));
            var log = await reports.GenerateEventLog(report);
            Assert.Equal(red.Name, log.BehaviourName);
            // AddClassAsync gives every pupil the last name Lee and an empty middle name, so the
            // log names her Ann Lee.
            Assert.Equal("Ann Lee", log.StudentName);

            var location = Guid.NewGuid();
            report.Location = location;
            // Comments are stored as JSON text in Comment, and GetCommentsFromJson reads the same
            // text back below.
            report.Comment = reports.CommentsToJson(new IncidentReportComments { IncidentComment = "Threw a chair" });
            Assert.True(await reports.SaveIncidentReportAsync(report));
            // Saving and completing are separate calls; the reread report is expected to keep the
            // location and comment and to be marked complete.
            Assert.True(await reports.CompleteIncidentReport(report.Id));

            var saved = (await reports.GetIncidentReportsAsync()).Single();
            Assert.Equal(location, saved.Location);
            Assert.Equal("Threw a chair", reports.GetCommentsFromJson(saved.Comment).IncidentComment);
            Assert.True(saved.IsComplete);

            using (var students = new RepositoryFactory<Student>().GetRepository())
            {
                // The pupil is deleted straight through the repository, after which
                // GenerateEventLog gives null instead of a log.
                students.Delete(await students.FindAsync(s => s.Id == pupils[0].Id));
                await students.CommitChangesAsync();
            }
            Assert.Null(await reports.GenerateEventLog(saved));

            // DeleteReportAsync removes the only report, which leaves the list empty.
            await reports.DeleteReportAsync(report.Id);
            Assert.Empty(await reports.GetIncidentReportsAsync());
        }

        [Fact]
        public async Task TheLeadUpListsTheDaysEarlierBehavioursButNotTheClears()
        {
            var teacherId = await RegisterAsync();
            var categories = await SeedAsync();
            var (room, pupils) = await AddClassAsync("7A", "Ann");
            var ann = new[] { pupils[0].Id };
            var yellow = await OfferedAsync(categories[2], room);
            var behaviours = Kernel.Get<ISetStudentBehaviour>();
            await behaviours.SetStudentBehaviourAsync(ann, yellow, room.Id, categories[2], teacherId);
            // The colour clear sits between the yellow and the red, and the lead-up is expected to
            // hold only the yellow.
            await behaviours.ClearStudentColourBehaviourAsync(ann[0], room.Id);
            await behaviours.SetStudentBehaviourAsync(ann, await OfferedAsync(categories[3], room), room.Id, categories[3], teacherId);

            var report = (await Kernel.Get<IGetIncidentReports>().GetIncidentReportsAsync()).Single();
            var leadUp = (await Kernel.Get<IGetIncidentDetails>().GetLeadUpDetails(report)).ToArray();

            Assert.Equal(yellow.Name, leadUp.Single().BehaviourName);
            Assert.Equal(categories[2].Name, leadUp.Single().CategoryName);
        }
    }
}
