using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Tuple = System.Tuple;
using NorleLor.Logic.Functions;
using NorleLor.Logic.IncidentReporting;
using NorleLor.Logic.Printing;
using NorleLor.Logic.RemoteSignin;
using NorleLor.Logic.Reporting;
using NorleLor.Logic.SpecialEvents;
using NorleLor.Logic.SyncManagement;
using NorleLor.MessageCentre;
using NorleLor.MessageCentre.Interfaces;
using NorleLor.Models.StandardModels;
using NorleLor.Repository;
using NorleLor.ViewModels;
using NorleLor.ViewModels.ExtendedWindowViewModels;
using NorleLor.ViewModels.Interfaces;
using NorleLor.ViewModels.Interfaces.ExpandedWindowInterfaces;
using NorleLor.ViewModels.ItemViewModels;
using NorleLor.ViewModels.VMMessage;
using Xunit;

namespace TracktItLights.Tests
{
    /// <summary>
    /// The panels of the extended view (class setup, reports, stars, settings) doing their jobs with the logic classes the DI module binds,
    /// joined through the message centre as the program joins them.
    /// </summary>
    public class PanelViewModelTests : TestFolder
    {
        /// <summary>
        /// Stands under the interface of a view model that is not written yet and keeps what is sent to it.
        /// </summary>
        private class Receiver : IMessageSubscriber
        {
            public readonly List<Tuple<Type, object>> Messages = new List<Tuple<Type, object>>();

            public Receiver(Type implements)
            {
                ((ISubscribe)MessageCentreFactory.GetMessageCentre()).Subscribe(this, implements);
            }

            public void Receive<T>(IMessage<T> message)
            {
                Messages.Add(Tuple.Create(message.From, (object)message.Value));
            }

            public Task ReceiveAsync<T>(IMessage<T> message)
            {
                Receive(message);
                return Task.CompletedTask;
            }
        }

        private static BehaviourManager NewBehaviourManager()
        {
            var users = new UserRepositoryFactory(new Hasher());
            var authenticate = new AuthenticationManager(new CredentialManager(users), users);
            return new BehaviourManager(authenticate, new StudentStateManager(), new IncidentReportingManager(new IncidentDetails(authenticate, users)));
        }

        private static async Task Until(Func<bool> condition)
        {
            for (var i = 0; i < 500 && !condition(); i++) await Task.Delay(10);
            Assert.True(condition());
        }

        /// <summary>
        /// Writes a workbook as a spreadsheet program does: one row per pupil, the names in the shared strings.
        /// </summary>
        private string WriteSpreadsheet(params string[][] rows)
        {
            var fileName = Path.Combine(Folder, "pupils.xlsx");
            using (var document = SpreadsheetDocument.Create(fileName, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
            {
                var workbook = document.AddWorkbookPart();
                workbook.Workbook = new Workbook();
                var sharedStrings = workbook.AddNewPart<SharedStringTablePart>();
                sharedStrings.SharedStringTable = new SharedStringTable();
                var sheetData = new SheetData();
                var index = 0;
                foreach (var row in rows)
                {
                    var cells = new Row();
                    foreach (var text in row)
                    {
                        sharedStrings.SharedStringTable.AppendChild(new SharedStringItem(new Text(text)));
                        cells.AppendChild(new Cell { DataType = CellValues.SharedString, CellValue = new CellValue((index++).ToString()) });
                    }
                    sheetData.AppendChild(cells);
                }
                var worksheet = workbook.AddNewPart<WorksheetPart>();
                worksheet.Worksheet = new Worksheet(sheetData);
                workbook.Workbook.AppendChild(new Sheets(new Sheet { Id = workbook.GetIdOfPart(worksheet), SheetId = 1, Name = "Pupils" }));
            }
            return fileName;
        }

        [Fact]
        public async Task ClassIsSetUpWithPupilsImportedFromASpreadsheet()
        {
            var classes = new ClassManager();
            var students = new StudentManager();
            var vm = new ClassStudentSetupViewModel(classes, classes, classes, classes, students, students, students, students);
            await vm.SetupAsync();

            vm.NewClassCommand.Execute(null);
            vm.ClassName = "7B";
            vm.ImportPupilsCommand.Execute(WriteSpreadsheet(new[] { "Ann", "Marie", "Lee" }, new[] { "Bob", "Smith" }));
            vm.FirstName = "Cat";
            vm.LastName = "Jones";
            vm.AddPupilCommand.Execute(null);
            Assert.True(vm.GetDataState());
            await vm.SaveAsync();

            Assert.False(vm.GetDataState());
            var stored = (await classes.GetClassesAsync()).Single();
            Assert.Equal("7B", stored.Name);
            var pupils = (await students.GetClassStudentsAsync(stored.Id)).Select(s => $"{s.FirstName}|{s.MiddleNames}|{s.LastName}");
            Assert.Equal(new[] { "Ann|Marie|Lee", "Bob||Smith", "Cat||Jones" }, pupils.OrderBy(p => p));

            vm.NewClassCommand.Execute(null);
            vm.ClassName = "8C";
            await vm.SaveAsync();
            Assert.Equal("8C", vm.SelectedClass.Name);
            var classList = new ClassViewModel(classes);
            await classList.SetupAsync();
            classList.SelectedClass = classList.Classes.Single(c => c.Name == "7B");

            vm.SelectClass();

            await Until(() => vm.SelectedClass.Id == stored.Id && vm.Pupils.Count == 3);
        }

        [Fact]
        public async Task ReportCountsTheLoggedEventsOfTheClassAndThenOfTheSelectedPupil()
        {
            var behaviours = NewBehaviourManager();
            await behaviours.SetupAsync();
            // behaviour icons load as WPF images: the behaviours reported here have none, so the report gets no image manager
            using (var repo = new RepositoryFactory<Behaviour>().GetRepository())
            {
                var all = (await repo.AllAsync()).ToList();
                all.ForEach(b => b.Icon = null);
                repo.UpdateRange(all);
                await repo.CommitChangesAsync();
            }
            var classes = new ClassManager();
            var students = new StudentManager();
            var seven = await classes.AddAsync("7B");
            var ann = await students.AddAsync("Ann", "", "Lee");
            var bob = await students.AddAsync("Bob", "", "Hill");
            await classes.AddStudentToClass(seven.Id, ann.Id);
            await classes.AddStudentToClass(seven.Id, bob.Id);
            var categories = (await behaviours.GetCategoriesAsync()).ToList();
            var green = categories.Single(c => c.IsPositive);
            var orange = categories.Single(c => c.Order == 1);
            var teacher = Guid.NewGuid().ToString();
            await behaviours.SetStudentBehaviourAsync(new[] { ann.Id, bob.Id }, (await behaviours.GetBehavioursAsync(green.Id)).First(b => !SpecialBehaviourIds.Ids.Contains(b.Id)), seven.Id, green, teacher);
            await behaviours.SetStudentBehaviourAsync(new[] { bob.Id }, (await behaviours.GetBehavioursAsync(orange.Id)).First(), seven.Id, orange, teacher);
            // the events fall on the last school day: the event log leaves weekends out
            using (var repo = new RepositoryFactory<Event>().GetRepository())
            {
                var events = (await repo.AllAsync()).ToList();
                events.ForEach(e => { while (e.Time.DayOfWeek == DayOfWeek.Saturday || e.Time.DayOfWeek == DayOfWeek.Sunday) e.Time = e.Time.AddDays(-1); });
                repo.UpdateRange(events);
                await repo.CommitChangesAsync();
            }
            var classList = new ClassViewModel(classes);
            var pupils = new StudentViewModel(students, new StudentStateManager(), behaviours, behaviours);
            await classList.SetupAsync();
            var reports = new ReportManager();
            var report = new ReportViewModel(reports, reports, reports, reports, behaviours, null, new ReportPrintManager());

            report.SelectedDateRange = report.DateRanges.Single(r => r.Text == "This week");
            await Until(() => report.LoggedEvents != null && !report.IsBusy && pupils.Students.Count == 2 && !pupils.IsBusy);

            Assert.Equal(new[] { 2, 1, 0, 0 }, report.PieItems.OrderBy(p => p.Title).Select(p => p.Value));
            Assert.Equal(2, report.BarItems.SelectMany(g => g).Sum(b => b.Positive.Sum()));
            Assert.Equal(1, report.BarItems.SelectMany(g => g).Sum(b => b.Negative.Sum()));
            Assert.Equal(new[] { "Ann Lee", "Bob Hill", "Bob Hill" }, report.LoggedEvents.Select(e => e.EventLogReport.StudentName).OrderBy(n => n));
            Assert.Equal(new[] { 2, 1, 0, 0 }, report.Categories.Select(c => c.TotalCount));

            report.WholeClass = false;
            await Until(() => !report.IsBusy);
            pupils.Students.Single(s => s.Student.Id == bob.Id).IsSelected = true;
            await Until(() => report.PupilName == "Bob Hill" && !report.IsBusy);

            Assert.Equal(new[] { 1, 1, 0, 0 }, report.PieItems.OrderBy(p => p.Title).Select(p => p.Value));
            Assert.Equal(new[] { 1, 1, 0, 0 }, report.Categories.Select(c => c.TotalCount));
        }

        [Fact]
        public async Task SettingIsSavedAndReadBackAndAlwaysOnTopReachesTheMainWindow()
        {
            var primary = new Receiver(typeof(IPrimaryCompositeViewModel));
            var vm = new SettingsViewModel(new ApplicationDataManager(), new ApplicationDataManager());
            await vm.SetupAsync();
            Assert.False(vm.AlwaysOnTop);

            vm.AlwaysOnTop = true;
            vm.IsDisableBehaviourStepDown = true;
            Assert.True(vm.GetDataState());
            vm.SetClass();
            await Until(() => primary.Messages.Any());

            Assert.False(vm.GetDataState());
            Assert.Equal(Tuple.Create(typeof(ISettingsViewModel), (object)Tuple.Create(1, true)), primary.Messages.Single());
            var again = new SettingsViewModel(new ApplicationDataManager(), new ApplicationDataManager());
            await again.SetupAsync();
            Assert.True(again.AlwaysOnTop);
            Assert.True(again.IsDisableBehaviourStepDown);
            Assert.False(again.IsConsolidateAllPupilEvents);
            Assert.Equal(2, primary.Messages.Count);
        }
    }
}
