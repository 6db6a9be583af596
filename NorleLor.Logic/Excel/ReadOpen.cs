/*
 * Reads the first worksheet of a spreadsheet file, opened read-only, into a list of three-string
 * tuples, one per row. Cells without a value are skipped, and shared-string cells are resolved
 * through the workbook's shared string table. Reading stops at the first row with no valued cells,
 * short rows are padded with empty strings, and exceptions are rethrown unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace NorleLor.Logic.Excel
{
    internal static class ReadOpen
    {
        public static IEnumerable<Tuple<string, string, string>> Read(string fileName)
        {
            var results = new List<Tuple<string, string, string>>();

            try
            {
                using (var document = SpreadsheetDocument.Open(fileName, false))
                {
                    var sheets = document.WorkbookPart.Workbook.Descendants<Sheet>();
                    // Only the first sheet listed in the workbook is read; First throws if the
                    // workbook lists no sheets.
                    var firstSheetId = sheets.First().Id;

                    var sharedStrings = document.WorkbookPart.SharedStringTablePart?.SharedStringTable;

                    var firstSheet = document.WorkbookPart.GetPartById(firstSheetId);
                    var worksheetPart = firstSheet as WorksheetPart;

                    var rows = worksheetPart.Worksheet.Descendants<Row>().Select(r => r);

                    foreach (var row in rows)
                    {
                        var items = row.Descendants<Cell>()
                            .Where(c => c.CellValue != null)
                            .Select(c =>
                            {
                                if (c.DataType != null && (c.DataType.HasValue && c.DataType == CellValues.SharedString))
                                {
                                    // For a shared-string cell, CellValue holds a zero-based index
                                    // into the table, so "3" selects the fourth entry.
                                    return sharedStrings.ChildElements[int.Parse(c.CellValue.InnerText)].InnerText;
                                }

                                return c.InnerText;
                            }).ToList();

                        if (!items.Any())
                        {
                            break;
                        }

                        // Two values fill the first and third positions and leave the middle
                        // empty, so a row holding "x" and "y" yields ("x", "", "y"). A row with
                        // more than three values has no matching case and adds nothing.
                        switch (items.Count)
                        {
                            case 3:
                                results.Add(new Tuple<string, string, string>(items[0], items[1], items[2]));
                                break;
                            case 2:
                                results.Add(new Tuple<string, string, string>(items[0], string.Empty, items[1]));
                                break;
                            case 1:
                                results.Add(new Tuple<string, string, string>(items[0], string.Empty, string.Empty));
                                break;
                        }

                    }
                }

                return results;

            }
            catch (Exception)
            {

                throw;
            }



        }
    }
}
