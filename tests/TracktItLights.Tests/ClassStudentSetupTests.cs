/*
 * Builds classes and pupils through the logic interfaces of the test kernel and imports more
 * pupils from a spreadsheet that the test writes itself with the Open XML SDK. WriteSpreadsheet
 * puts each distinct text once in the shared string table and stores every cell as that text's
 * index. ReadOpen.Read turns the rows back into name triples, which are added to the class one at
 * a time. The test then removes pupils and classes and checks both the logic's own views and the
 * raw Class repository.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Ninject;
using NorleLor.Logic.Excel;
using NorleLor.Logic.Functions.Interfaces;
using NorleLor.Models.StandardModels;
using NorleLor.Repository;
using Xunit;

namespace TracktItLights.Tests
{
    /// <summary>
    /// Classes and pupils set up locally through ClassManager, StudentManager and the spreadsheet import
    /// </summary>
    public class ClassStudentSetupTests : LogicTestFolder
    {
        /// <summary>
        /// Writes a spreadsheet with one pupil a row (first name, middle names, last name), its text in the shared string table as Excel keeps it
        /// </summary>
        private string WriteSpreadsheet(params string[][] rows)
        {
            var fileName = Path.Combine(Folder, "pupils.xlsx");
            // Distinct keeps one table entry per text, so a name repeated across rows points to
            // the same index; with the rows Bo Ray Hill and Cy Fox the list is Bo, Ray, Hill, Cy,
            // Fox, and the Fox cell holds 4.
            var texts = rows.SelectMany(r => r).Distinct().ToList();

            // Disposing the document at the end of the using block saves the package, so the file
            // is complete before its name is returned.
            using (var document = SpreadsheetDocument.Create(fileName, SpreadsheetDocumentType.Workbook))
            {
                var workbook = document.AddWorkbookPart();
                workbook.Workbook = new Workbook();
                var strings = workbook.AddNewPart<SharedStringTablePart>();
                strings.SharedStringTable = new SharedStringTable(texts.Select(t => new SharedStringItem(new Text(t))));
                var sheet = workbook.AddNewPart<WorksheetPart>();
                sheet.Worksheet = new Worksheet(new SheetData(rows.Select(r => new Row(r.Select(t =>
                    new Cell { DataType = CellValues.SharedString, CellValue = new CellValue(texts.IndexOf(t).ToString()) })))));
                // The Sheet entry links the workbook to the worksheet part through the part's
                // relationship id.
                workbook.Workbook.AppendChild(new Sheets(new Sheet { Id = workbook.GetIdOfPart(sheet), SheetId = 1, Name = "Pupils" }));
            }

            return fileName;
        }

        [Fact]
        public async Task ClassesAndPupilsAreAddedRenamedDeletedAndImported()
        {
            var addClass = Kernel.Get<IAddClass>();
            var getClasses = Kernel.Get<IGetClasses>();
            var deleteClass = Kernel.Get<IDeleteClass>();
            var addStudent = Kernel.Get<IAddStudent>();
            var getStudents = Kernel.Get<IGetStudents>();
            var room = await addClass.AddAsync("7A");
            // The padded name is expected to come back as plain 7B in the repository check at the
            // end.
            Assert.True(await Kernel.Get<IEditClass>().EditAsync(room.Id, " 7B "));
            var ann = await addStudent.AddAsync("Ann", null, "Lee");
            Assert.True(await Kernel.Get<IEditStudent>().EditAsync(ann.Id, "Anne", "May", "Lee"));

            Assert.True(await addClass.AddStudentToClass(room.Id, ann.Id));
            // Adding the same pupil to the same class a second time is refused.
            Assert.False(await addClass.AddStudentToClass(room.Id, ann.Id));
            Assert.Equal("Anne May Lee", (await getStudents.GetClassStudentsAsync(room.Id))
                .Select(s => $"{s.FirstName} {s.MiddleNames} {s.LastName}").Single());
            Assert.True(await getClasses.GetHasClassesAndStudentsAsync());

            // The second row has only two cells, and the expected Cy Fox shows the reader taking
            // them as first and last name.
            foreach (var (first, middle, last) in ReadOpen.Read(WriteSpreadsheet(new[] { "Bo", "Ray", "Hill" }, new[] { "Cy", "Fox" })))
            {
                Assert.True(await addClass.AddStudentToClass(room.Id, (await addStudent.AddAsync(first, middle, last)).Id));
            }
            Assert.Equal(new[] { "Anne Lee", "Bo Hill", "Cy Fox" }, (await getStudents.GetClassStudentsAsync(room.Id))
                .Select(s => $"{s.FirstName} {s.LastName}").OrderBy(n => n));

            // A path with no file behind it throws rather than giving an empty set of rows.
            Assert.Throws<FileNotFoundException>(() => ReadOpen.Read(Path.Combine(Folder, "missing.xlsx")));

            // Removing Ann leaves the two imported pupils in the class, while a pupil in no class
            // is expected to be gone from the Student table as well.
            Assert.True(await Kernel.Get<IDeleteStudent>().RemoveAllAsync(new[] { ann.Id }));
            Assert.Equal(2, (await getStudents.GetClassStudentsAsync(room.Id)).Count());
            var inNoClass = await addStudent.AddAsync("Dee", null, "Ng");
            Assert.True(await Kernel.Get<IDeleteStudent>().RemoveAllAsync(new[] { inNoClass.Id }));
            Assert.DoesNotContain(await ReadAllAsync<Student>(), s => s.Id == inNoClass.Id);
            // After deletion 7B no longer shows in GetClassesAsync, yet the final check still
            // finds its row in the repository, while the deleted demo class is expected to be gone
            // from both.
            Assert.True(await deleteClass.DeleteAsync(room.Id));
            Assert.Empty(await getClasses.GetClassesAsync());

            var demo = await addClass.GenerateDemoClassAsync();
            Assert.Equal("Demo Class", (await getClasses.GetClassesAsync()).Single().Name);
            Assert.True(await deleteClass.DeleteAsync(demo.Id));
            using (var repository = new RepositoryFactory<Class>().GetRepository())
            {
                Assert.Equal(new[] { "7B" }, (await repository.AllAsync()).Select(c => c.Name));
            }
        }
    }
}
