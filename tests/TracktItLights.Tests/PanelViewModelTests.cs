using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Tuple = System.Tuple;
using Ninject;
using NorleLor.Logic.Functions.Interfaces;
using NorleLor.Logic.SpecialEvents;
using NorleLor.MessageCentre;
using NorleLor.MessageCentre.Interfaces;
using NorleLor.Models.StandardModels;
using NorleLor.Repository;
using NorleLor.ViewModels;
using NorleLor.ViewModels.ExtendedWindowViewModels;
using NorleLor.ViewModels.Interfaces;
using NorleLor.ViewModels.Interfaces.ExpandedWindowInterfaces;
using Xunit;

namespace TracktItLights.Tests
{
    /// <summary>
    /// The panels of the extended view (class setup, reports, stars, settings) doing their jobs, taken from the kernel with the
    /// logic classes it binds, joined through the message centre as the program joins them.
    /// </summary>
    public class PanelViewModelTests : TestFolder
    {
        /// <summary>
        /// Stands under the main window's interface and keeps what is sent to it (the main window's own class prints the
        /// certificate asked for through WPF's XPS documents).
        /// </summary>
        private class Receiver : IMessageSubscriber
        {
            /// <summary>
            /// Keeps the sender type with each value, so a test can assert who sent what as well as
            /// what was sent.
            /// </summary>
            public readonly List<Tuple<Type, object>> Messages = new List<Tuple<Type, object>>();

            /// <summary>
            /// The interface to listen under is passed in; the certificate test listens under
            /// IPrimaryCompositeViewModel.
            /// </summary>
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

        /// <summary>
        /// Writes a workbook as a spreadsheet program does: one row per pupil, the names in the shared strings.
        /// </summary>
        private string WriteSpreadsheet(params string[][] rows)
        {
            // The file has a fixed name, pupils.xlsx, inside the test's Folder; the path is what
            // the import command takes.
            var fileName = Path.Combine(Folder, "pupils.xlsx");
            using (var document = SpreadsheetDocument.Create(fileName, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
            {
                var workbook = document.AddWorkbookPart();
                workbook.Workbook = new Workbook();
                var sharedStrings = workbook.AddNewPart<SharedStringTablePart>();
                sharedStrings.SharedStringTable = new SharedStringTable();
                var sheetData = new SheetData();
                // Shared string indexes run across all rows. For rows {Ann, Marie, Lee} and {Bob,
                // Smith}, the cells point at 0, 1, 2 and then 3, 4, matching the order in which
                // the strings are appended.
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
                // The Sheets entry links the worksheet part to the workbook by its relationship
                // id; without it the sheet data is not reachable from the workbook.
                workbook.Workbook.AppendChild(new Sheets(new Sheet { Id = workbook.GetIdOfPart(worksheet), SheetId = 1, Name = "Pupils" }));
            }
            // The using block disposes the document, which writes the package, before the path is
            // returned.
            return fileName;
        }

        [Fact]
        public async Task ClassIsSetUpWithPupilsImportedFromASpreadsheet()
        {
            // Reached through the extended pane's property, so the test works on the instance the
            // extended pane holds.
            var vm = (ClassStudentSetupViewModel)((ExtendedCompositeViewModel)Kernel.Get<IExtendedCompositeViewModel>()).ClassStudentSetupViewModel;
            await vm.SetupAsync();

            // NewClass starts a blank class. The import reads a three-cell row as first, middle
            // and last name, and a two-cell row as first and last name, as the check below shows.
            vm.NewClassCommand.Execute(null);
            vm.ClassName = "7B";
            vm.ImportPupilsCommand.Execute(WriteSpreadsheet(new[] { "Ann", "Marie", "Lee" }, new[] { "Bob", "Smith" }));
            vm.FirstName = "Cat";
            vm.LastName = "Jones";
            // A third pupil is typed by hand. GetDataState is true while these edits are unsaved
            // and false after SaveAsync.
            vm.AddPupilCommand.Execute(null);
            Assert.True(vm.GetDataState());
            await vm.SaveAsync();

            Assert.False(vm.GetDataState());
            // Single holds because 7B is the only class stored at this point.
            var stored = (await Kernel.Get<IGetClasses>().GetClassesAsync()).Single();
            Assert.Equal("7B", stored.Name);
            // Each pupil is flattened to first|middle|last and sorted, so Bob's empty middle name
            // shows as nothing between two bars.
            var pupils = (await Kernel.Get<IGetStudents>().GetClassStudentsAsync(stored.Id)).Select(s => $"{s.FirstName}|{s.MiddleNames}|{s.LastName}");
            Assert.Equal(new[] { "Ann|Marie|Lee", "Bob||Smith", "Cat||Jones" }, pupils.OrderBy(p => p));

            vm.NewClassCommand.Execute(null);
            vm.ClassName = "8C";
            await vm.SaveAsync();
            // A newly saved class becomes the panel's SelectedClass.
            Assert.Equal("8C", vm.SelectedClass.Name);
            var classList = (ClassViewModel)Kernel.Get<IClassViewModel>();
            await classList.SetupAsync();
            classList.SelectedClass = classList.Classes.Single(c => c.Name == "7B");

            // With 7B chosen in the class list, SelectClass brings the panel back to 7B with its
            // three pupils, as the wait checks.
            vm.SelectClass();

            await Until(() => vm.SelectedClass.Id == stored.Id && vm.Pupils.Count == 3);

            // the class deleted leaves the class list, which selects the class left, and its pupils the pupils' tiles
            var tiles = (StudentViewModel)Kernel.Get<IStudentViewModel>();
            // The delete acts on the selected 7B. The wait covers the list dropping to one class
            // and selecting 8C, and the tiles emptying because 8C has no pupils.
            vm.DeleteClassCommand.Execute(null);
            await Until(() => classList.Classes.Count == 1 && classList.SelectedClass.Name == "8C" && tiles.Students.Count == 0 && !tiles.IsBusy);
        }

        /// <summary>
        /// Set by SetUpClassAsync and read by the report and star tests.
        /// </summary>
        private Class _seven;
        private Student _ann, _bob;
        private BehaviourCategory _green, _orange, _red;

        /// <summary>
        /// The default behaviours, and a class 7B with Ann Lee and Bob Hill.
        /// </summary>
        private async Task SetUpClassAsync()
        {
            var behaviours = Kernel.Get<IGetBehaviourCategories>();
            // Set up first, so the categories and behaviours read below exist.
            await behaviours.SetupAsync();
            // behaviour icons load as WPF images: the behaviours reported here have none
            using (var repo = new RepositoryFactory<Behaviour>().GetRepository())
            {
                var all = (await repo.AllAsync()).ToList();
                all.ForEach(b => b.Icon = null);
                repo.UpdateRange(all);
                await repo.CommitChangesAsync();
            }
            var categories = (await behaviours.GetCategoriesAsync()).ToList();
            // Categories are picked by their fields: the one positive category, then Order 1 and
            // Order 3. Each Single throws if its match is not unique.
            _green = categories.Single(c => c.IsPositive);
            _orange = categories.Single(c => c.Order == 1);
            _red = categories.Single(c => c.Order == 3);

            var classes = Kernel.Get<IAddClass>();
            var students = Kernel.Get<IAddStudent>();
            _seven = await classes.AddAsync("7B");
            _ann = await students.AddAsync("Ann", "", "Lee");
            _bob = await students.AddAsync("Bob", "", "Hill");
            await classes.AddStudentToClass(_seven.Id, _ann.Id);
            await classes.AddStudentToClass(_seven.Id, _bob.Id);
        }

        /// <summary>
        /// Logs the category's first behaviour (or else its special one, the star) on the pupils in 7B.
        /// </summary>
        private async Task LogAsync(BehaviourCategory category, bool special, params Student[] pupils)
        {
            // special chooses between the behaviours listed in SpecialBehaviourIds and the others;
            // First throws if the category has none of the kind asked for.
            var behaviour = (await Kernel.Get<IGetBehaviours>().GetBehavioursAsync(category.Id)).First(b => SpecialBehaviourIds.Ids.Contains(b.Id) == special);
            // Each call uses a new random teacher id; only the class and the category come from
            // the setup.
            await Kernel.Get<ISetStudentBehaviour>().SetStudentBehaviourAsync(pupils.Select(p => p.Id).ToArray(), behaviour, _seven.Id, category, Guid.NewGuid().ToString());
        }

        [Fact]
        public async Task ReportCountsTheLoggedEventsOfTheClassAndThenOfTheSelectedPupil()
        {
            await SetUpClassAsync();
            // _ann and _bob get one green each, and _bob one orange: three events, two positive
            // and one negative.
            await LogAsync(_green, false, _ann, _bob);
            await LogAsync(_orange, false, _bob);
            // the events fall on the last school day: the event log leaves weekends out
            using (var repo = new RepositoryFactory<Event>().GetRepository())
            {
                var events = (await repo.AllAsync()).ToList();
                // Each time steps back a day until it falls on a weekday, so a Saturday becomes
                // the Friday before it and a Sunday goes back two days to the same Friday.
                events.ForEach(e => { while (e.Time.DayOfWeek == DayOfWeek.Saturday || e.Time.DayOfWeek == DayOfWeek.Sunday) e.Time = e.Time.AddDays(-1); });
                repo.UpdateRange(events);
                await repo.CommitChangesAsync();
            }
            var classList = (ClassViewModel)Kernel.Get<IClassViewModel>();
            var pupils = (StudentViewModel)Kernel.Get<IStudentViewModel>();
            await classList.SetupAsync();
            var report = (ReportViewModel)Kernel.Get<IReportViewModel>();

            report.SelectedDateRange = report.DateRanges.Single(r => r.Text == "This week");
            // The wait covers both the report's load and the tiles, which the class list's setup
            // fills.
            await Until(() => report.LoggedEvents != null && !report.IsBusy && pupils.Students.Count == 2 && !pupils.IsBusy);

            // Pie slices sorted by title: 2 greens, 1 orange and zero for each of the two other
            // categories. Categories gives the same totals in its own order.
            Assert.Equal(new[] { 2, 1, 0, 0 }, report.PieItems.OrderBy(p => p.Title).Select(p => p.Value));
            Assert.Equal(2, report.BarItems.SelectMany(g => g).Sum(b => b.Positive.Sum()));
            Assert.Equal(1, report.BarItems.SelectMany(g => g).Sum(b => b.Negative.Sum()));
            // One logged row per event, so Bob Hill appears twice.
            Assert.Equal(new[] { "Ann Lee", "Bob Hill", "Bob Hill" }, report.LoggedEvents.Select(e => e.EventLogReport.StudentName).OrderBy(n => n));
            Assert.Equal(new[] { 2, 1, 0, 0 }, report.Categories.Select(c => c.TotalCount));

            // With WholeClass off the report follows the selected tiles. With both pupils selected
            // PupilName includes _ann's name; once _ann is deselected it is just Bob Hill.
            report.WholeClass = false;
            await Until(() => !report.IsBusy);
            pupils.Students.Single(s => s.Student.Id == _bob.Id).IsSelected = true;
            pupils.Students.Single(s => s.Student.Id == _ann.Id).IsSelected = true;
            await Until(() => report.PupilName.Contains("Ann") && !report.IsBusy);
            pupils.Students.Single(s => s.Student.Id == _ann.Id).IsSelected = false;
            await Until(() => report.PupilName == "Bob Hill" && !report.IsBusy);

            // _bob's own figures: one green and one orange.
            Assert.Equal(new[] { 1, 1, 0, 0 }, report.PieItems.OrderBy(p => p.Title).Select(p => p.Value));
            Assert.Equal(new[] { 1, 1, 0, 0 }, report.Categories.Select(c => c.TotalCount));
        }

        [Fact]
        public async Task StarIsThePupilWithTheMostPointsAndTheReportAsksForTheirCertificate()
        {
            await SetUpClassAsync();
            // _ann gets a green plus the special green behaviour; _bob gets a green plus a red.
            await LogAsync(_green, false, _ann, _bob);
            await LogAsync(_green, true, _ann);
            await LogAsync(_red, false, _bob);
            var classList = (ClassViewModel)Kernel.Get<IClassViewModel>();
            await classList.SetupAsync();
            var vm = (StarOfDayViewModel)Kernel.Get<IStarOfDayViewModel>();

            await vm.SetupAsync();

            // the star behaviour is worth ten points and a red behaviour none
            Assert.Equal(_seven.Id, vm.SelectedClass.Id);
            // _ann's 11 is her green's 1 plus the star's 10; _bob's 1 is his green alone, and he
            // is listed after her.
            Assert.Equal(new[] { "Ann 11", "Bob 1" }, vm.Pupils.Select(p => $"{p.FirstName} {p.Points}"));
            // Only _ann holds the highest total, so StarPupils has exactly one entry.
            Assert.Equal(_ann.Id, vm.StarPupils.Single().Id);

            // Registered before the print command runs, so its message is caught.
            var primary = new Receiver(typeof(IPrimaryCompositeViewModel));
            var pupils = (StudentViewModel)Kernel.Get<IStudentViewModel>();
            var report = (ReportViewModel)Kernel.Get<IReportViewModel>();
            // The report is set to the class and then to one pupil; selecting _ann's tile makes
            // PupilName "Ann Lee".
            report.GetDefaultClassReport();
            report.WholeClass = false;
            await Until(() => pupils.Students.Count == 2 && !pupils.IsBusy);
            pupils.Students.Single(s => s.Student.Id == _ann.Id).IsSelected = true;
            await Until(() => report.PupilName == "Ann Lee");

            report.PrintCertificateCommand.Execute(true);

            // The message comes from IReportViewModel. It carries the command's flag, the pupil's
            // name, the class name and today's date as day number, full month name and four-digit
            // year.
            Assert.Equal(Tuple.Create(typeof(IReportViewModel), (object)Tuple.Create(true, "Ann Lee", "7B", DateTime.Today.ToString("d MMMM yyyy"))), primary.Messages.Single());
        }

        [Fact]
        public async Task SettingIsSavedAndReadBackAndAlwaysOnTopReachesTheMainWindow()
        {
            var primary = (MainWindowCompositeViewModel)Kernel.Get<IPrimaryCompositeViewModel>();
            var onTop = new List<bool>();
            // Collects each on-top value the main view model passes on; the settings panel is
            // reached through the extended pane it owns.
            primary.OnTopChangedHandler += (s, e) => onTop.Add(e.Value);
            var extended = (ExtendedCompositeViewModel)primary.ExtendedViewModel;
            var vm = (SettingsViewModel)extended.SettingsViewModel;
            await vm.SetupAsync();
            // Before anything is saved, AlwaysOnTop reads false.
            Assert.False(vm.AlwaysOnTop);

            vm.AlwaysOnTop = true;
            vm.IsDisableBehaviourStepDown = true;
            Assert.True(vm.GetDataState());
            // SetClass saves the edits, which clears GetDataState, and raises one on-top change
            // carrying true.
            vm.SetClass();
            await Until(() => onTop.Any());

            Assert.False(vm.GetDataState());
            Assert.Equal(new[] { true }, onTop);
            // the settings panel of the next start reads them back and puts the main window on top again
            var again = (SettingsViewModel)Kernel.Get<ISettingsViewModel>();
            await again.SetupAsync();
            Assert.True(again.AlwaysOnTop);
            Assert.True(again.IsDisableBehaviourStepDown);
            Assert.False(again.IsConsolidateAllPupilEvents);
            Assert.Equal(new[] { true, true }, onTop);

            // an edit cancelled puts back the stored settings and closes the panel
            extended.ShowViewCommand.Execute(vm);
            vm.IsConsolidateAllPupilEvents = true;
            extended.CancelCommand.Execute(null);
            await Until(() => extended.SelectedView == null && !vm.IsConsolidateAllPupilEvents);
            Assert.True(vm.IsDisableBehaviourStepDown);
            Assert.False(vm.GetDataState());
        }
    }

    /// <summary>
    /// The school edition's class setup panel against the web API stand-in, signed in as the login screen does
    /// </summary>
    public class TeacherSetupViewModelTests : TestFolder, IClassFixture<WebApiStandIn>
    {
        public TeacherSetupViewModelTests(WebApiStandIn server)
        {
            server.Store.Reset();
        }

        [Fact]
        public async Task ClassOfTheSchoolAndAPupilAreAssignedForATimeAndGivenBack()
        {
            Assert.NotEmpty(await WebApiStandIn.SignInAsync(Kernel));
            var extended = (ExtendedCompositeViewModel)((MainWindowCompositeViewModel)Kernel.Get<IPrimaryCompositeViewModel>()).ExtendedViewModel;
            var vm = (TeacherSetupViewModel)extended.TeacherSetupViewModel;
            extended.ShowViewCommand.Execute(vm);
            await Until(() => vm.Classes?.Count() == 2 && vm.Years?.Count() == 2 && !vm.IsBusy);
            Assert.Equal(new[] { "7 Maths", "7A" }, vm.Classes.Select(c => c.Name).OrderBy(n => n));
            Assert.Equal(new[] { "Year 7", "Year 8" }, vm.Years.Select(y => y.Name).OrderBy(n => n));

            // 8B is chosen from AllClasses and assigned. It then counts among the teacher's
            // classes and is marked IsTemp.
            vm.AssignClassCommand.Execute(vm.AllClasses.Single(c => c.Name == "8B"));
            await Until(() => vm.Classes.Count() == 3 && !vm.IsBusy);
            vm.SelectedClass = vm.Classes.Single(c => c.Name == "8B");
            Assert.True(vm.SelectedClass.IsTemp);
            // 8B starts with three pupils. The search "shah" finds one pupil, and assigning that
            // pupil makes four.
            await Until(() => vm.ClassPupils?.Count() == 3);
            vm.Search = "shah";
            vm.SearchCommand.Execute(null);
            await Until(() => vm.Pupils?.Count() == 1 && !vm.IsBusy);
            vm.AssignPupilCommand.Execute(vm.Pupils.Single());
            await Until(() => vm.ClassPupils.Count() == 4 && !vm.IsBusy);

            // the panel closed, the class assigned is synced down and shown in the class list, which selects a class
            var classList = (ClassViewModel)Kernel.Get<IClassViewModel>();
            var tiles = (StudentViewModel)Kernel.Get<IStudentViewModel>();
            // Closing the panel is what brings 8B into the local class list and fills the tiles.
            extended.CloseViewCommand.Execute(null);
            await Until(() => classList.Classes?.Any(c => c.Name == "8B") == true && tiles.Students.Count > 0 && !tiles.IsBusy, 1000);

            // Giving back undoes both steps: the pupil Dev leaves 8B, leaving three, and then 8B
            // leaves the teacher's classes, leaving two.
            vm.RemovePupilCommand.Execute(vm.ClassPupils.Single(p => p.FirstName == "Dev"));
            await Until(() => vm.ClassPupils.Count() == 3 && !vm.IsBusy);
            vm.RemoveClassCommand.Execute(vm.SelectedClass);
            await Until(() => vm.Classes.Count() == 2 && !vm.IsBusy);
        }
    }
}
