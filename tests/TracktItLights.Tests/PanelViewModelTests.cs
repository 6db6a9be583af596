using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Tuple = System.Tuple;
using NorleLor.Logic.Functions;
using NorleLor.Logic.SyncManagement;
using NorleLor.MessageCentre;
using NorleLor.MessageCentre.Interfaces;
using NorleLor.ViewModels;
using NorleLor.ViewModels.ExtendedWindowViewModels;
using NorleLor.ViewModels.Interfaces;
using NorleLor.ViewModels.Interfaces.ExpandedWindowInterfaces;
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

            Assert.Equal(stored.Id, vm.SelectedClass.Id);
            await Until(() => vm.Pupils.Count == 3);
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
