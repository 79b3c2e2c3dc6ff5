/*
 * Tests the Excel table writer and reader against each other and against a workbook built directly
 * with the Open XML SDK. The first test writes a table with a header, two custom widths and mixed
 * value types, checks the raw package, then reads the table back. The other tests read a two-sheet
 * workbook laid out as another program might save it, with shared strings, a date format, gaps
 * between cells, an empty row, and sheet choice by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using LorraRex.Core.BasicTable;
using LorraRex.Core.OpenXML.BasicTable;
using Xunit;

namespace IQRetail.Tests
{
    public class ExcelTableTests
    {
        class WideColumns : DefaultExcelBasicTableParameters
        {
            /// <summary>
            /// Widths are given for the first two columns only, so A is 30 wide, B is 12, and the
            /// other three keep the default.
            /// </summary>
            protected override IList<ExcelColumnProperties> CreateColumnProperties()
            {
                return new List<ExcelColumnProperties> { new ExcelColumnProperties { Width = 30 }, new ExcelColumnProperties { Width = 12 } };
            }
        }

        [Fact]
        public void WrittenTableReadsBackWithNamesPositionsTypesAndEmptyCells()
        {
            var when = new DateTime(2026, 3, 14, 9, 30, 0);
            var stream = new MemoryStream();
            using (var writer = new ExcelBasicTableWriter(new WideColumns { SheetName = "Stock", FirstRowContainsHeader = true }))
            {
                writer.Open(stream);
                writer.SetColumns(new[] { new ColumnInfo("Code", 0), new ColumnInfo("Qty", 1), new ColumnInfo("Counted", 2), new ColumnInfo("Active", 3), new ColumnInfo("Note", 4) });
                // 3.5m, 7 and the DateTime read back as 3.5, 7.0 and the same date and time, since
                // numbers come back as double; null values get no cell.
                writer.Write(new BasicTableRow { Values = new object[] { "A1", 3.5m, when, true, null } });
                writer.Write(new BasicTableRow { Values = new object[] { "B2", 7, null, false, "A1" } });
                writer.Close();
            }

            using (var document = SpreadsheetDocument.Open(new MemoryStream(stream.ToArray()), false))
            {
                var sheet = document.WorkbookPart.Workbook.Descendants<Sheet>().Single();
                Assert.Equal("Stock", sheet.Name.Value);
                var worksheet = ((WorksheetPart)document.WorkbookPart.GetPartById(sheet.Id)).Worksheet;
                Assert.Equal(new[] { 30.0, 12.0 }, worksheet.Descendants<Column>().Select(c => c.Width.Value));
                // Header plus two data rows.
                Assert.Equal(3, worksheet.Descendants<Row>().Count());
            }

            using (var reader = new ExcelBasicTableReader(new MemoryStream(stream.ToArray())) { FirstRowContainsHeader = true })
            {
                Assert.Equal(new[] { "Code", "Qty", "Counted", "Active", "Note" }, reader.Columns.Select(c => c.Name));
                Assert.Equal(new[] { 0, 1, 2, 3, 4 }, reader.Columns.Select(c => c.Position));
                var rows = reader.RowValues.ToList();
                // Row 2 has no E cell, so it reads four values, and the reader pads it with null
                // to the five columns.
                Assert.Equal(new object[] { "A1", 3.5, when, true, null }, rows[0].Cast<object>());
                Assert.Equal(new object[] { "B2", 7.0, null, false, "A1" }, rows[1].Cast<object>());
                // RowNumber is the sheet row, 3, since the header is row 1.
                Assert.Equal(3, rows[1].RowNumber);
            }
        }

        /// <summary>
        /// Made as another program would: shared strings (one with a phonetic reading), a date by
        /// its number format, a gap between cells and an empty row, on the second of two sheets.
        /// </summary>
        static byte[] OtherProgramsWorkbook()
        {
            var stream = new MemoryStream();
            using (var document = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
            {
                var workbookPart = document.AddWorkbookPart();
                workbookPart.Workbook = new Workbook(new Sheets());
                workbookPart.AddNewPart<SharedStringTablePart>().SharedStringTable = new SharedStringTable(
                    new[] { "ID", "Date", "Customer code", "Quantity", "ORD-1", "CASH01", "Notes sheet" }.Select(s => new SharedStringItem(new Text(s))));
                // Item 5 gets a phonetic reading after its text; the reader is expected to return
                // CASH01 alone.
                workbookPart.SharedStringTablePart.SharedStringTable.Elements<SharedStringItem>().ElementAt(5).Append(
                    new PhoneticRun(new Text("kyasshu")) { BaseTextStartIndex = 0, EndingBaseIndex = 6 });
                // Format 1 uses built-in number format 14, a date, so B2's serial 46095 reads as
                // 14 March 2026.
                workbookPart.AddNewPart<WorkbookStylesPart>().Stylesheet = new Stylesheet(
                    new Fonts(new Font()), new Fills(new Fill()), new Borders(new Border()),
                    new CellFormats(new CellFormat(), new CellFormat { NumberFormatId = 14, ApplyNumberFormat = true }));

                // Notes comes first, so it is the sheet that a null or unknown sheet name reads.
                AddSheet(workbookPart, "Notes", new Row(Text("A1", 6)));
                AddSheet(workbookPart, "Orders",
                    new Row(Text("A1", 0), Text("B1", 1), Text("C1", 2), Text("D1", 3)) { RowIndex = 1 },
                    new Row(Text("A2", 4), new Cell { CellReference = "B2", StyleIndex = 1, CellValue = new CellValue("46095") }, new Cell { CellReference = "D2", CellValue = new CellValue("2.5") }) { RowIndex = 2 },
                    new Row(new Cell { CellReference = "A3" }) { RowIndex = 3 },
                    new Row(Text("A4", 4), Text("C4", 5), new Cell { CellReference = "D4", CellValue = new CellValue("1") }) { RowIndex = 4 });
            }
            return stream.ToArray();
        }

        static Cell Text(string reference, int sharedString)
        {
            return new Cell { CellReference = reference, DataType = CellValues.SharedString, CellValue = new CellValue(sharedString.ToString()) };
        }

        static void AddSheet(WorkbookPart workbookPart, string name, params Row[] rows)
        {
            var part = workbookPart.AddNewPart<WorksheetPart>();
            part.Worksheet = new Worksheet(new SheetData(rows));
            // SheetId counts the sheets before this one is appended: 1 for Notes, 2 for Orders.
            workbookPart.Workbook.Sheets.Append(new Sheet { Name = name, Id = workbookPart.GetIdOfPart(part), SheetId = (uint)workbookPart.Workbook.Sheets.Count() + 1 });
        }

        [Fact]
        public void AnotherProgramsWorkbookReadsAsTheImportersExpect()
        {
            using (var reader = new ExcelBasicTableReader(new MemoryStream(OtherProgramsWorkbook())) { SheetName = "Orders", FirstRowContainsHeader = true })
            {
                Assert.Equal(new[] { "ID", "Date", "Customer code", "Quantity" }, reader.Columns.Select(c => c.Name));
                var rows = reader.RowValues.ToList();
                // Row 3 holds only an empty cell, so with RemoveEmptyRows on by default only rows
                // 2 and 4 remain.
                Assert.Equal(2, rows.Count);
                // The missing C2 cell leaves null at position 2; D2 has no data type and reads as
                // the number 2.5.
                Assert.Equal(new object[] { "ORD-1", new DateTime(2026, 3, 14), null, 2.5 }, rows[0].Cast<object>());
                Assert.Equal(new object[] { "ORD-1", null, "CASH01", 1.0 }, rows[1].Cast<object>());
                // Taken from RowIndex, not from the row's place in the list.
                Assert.Equal(4, rows[1].RowNumber);
            }

            using (var reader = new ExcelBasicTableReader(new MemoryStream(OtherProgramsWorkbook())) { SheetName = "Orders", FirstRowContainsHeader = true, RemoveEmptyRows = false })
            {
                // When kept, the empty row is padded with null to the four header columns.
                Assert.Equal(new object[] { null, null, null, null }, reader.RowValues.ElementAt(1).Cast<object>());
            }
        }

        [Fact]
        public void TheSheetIsChosenByNameElseTheFirst()
        {
            foreach (var sheetName in new[] { null, "NoSuchSheet" })
            {
                using (var reader = new ExcelBasicTableReader(new MemoryStream(OtherProgramsWorkbook())) { SheetName = sheetName })
                {
                    // Without a header the columns are named by letter; the widest row has one
                    // cell, so there is only A.
                    Assert.Equal(new[] { "A" }, reader.Columns.Select(c => c.Name));
                    Assert.Equal("Notes sheet", reader.RowValues.Single()[0]);
                }
            }
        }
    }
}
