/*
 * Streams a one-sheet workbook as XML instead of building the sheet in memory. Open creates the
 * workbook, its stylesheet and the sheet named in the parameters, writes any column widths, and
 * leaves Worksheet and SheetData open. SetColumns and each Write then append rows through the
 * shared writer, with rowNumber counting them. Close ends those elements, and it is the only
 * method that calls SaveChanges.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using LorraRex.Core.BasicTable;
using LorraRex.Core.OpenXML.Spreadsheet;

namespace LorraRex.Core.OpenXML.BasicTable
{
    /// <summary>
    /// Streams a table into a new workbook of one sheet: Open, SetColumns, Write for each row,
    /// then Close, which completes the workbook on the stream.
    /// </summary>
    public class ExcelBasicTableWriter : IBasicTableWriter
    {
        // Index of the cell format that shows a date, in the stylesheet the writer creates.
        private const uint DateStyleIndex = 1;

        private readonly DefaultExcelBasicTableParameters parameters;
        private ExcelWorkbook workbook;
        private ExcelWorksheet worksheet;
        private OpenXmlWriter writer;
        private IList<ColumnInfo> columns;
        /// <summary>
        /// Zero-based count of rows written, header included; cell references take it as is, and
        /// the Row element takes it plus one.
        /// </summary>
        private uint rowNumber;

        public ExcelBasicTableWriter(DefaultExcelBasicTableParameters parameters)
        {
            this.parameters = parameters;
        }

        public void Open(Stream stream)
        {
            workbook = ExcelWorkbook.Create(stream);
            // Format 1 applies built-in number format 22, date and time, and is the one
            // DateStyleIndex names; none then gray125 are the two fills a stylesheet is expected
            // to start with.
            workbook.ReplaceStylesheet(new Stylesheet(
                new Fonts(new Font()),
                new Fills(new Fill(new PatternFill { PatternType = PatternValues.None }), new Fill(new PatternFill { PatternType = PatternValues.Gray125 })),
                new Borders(new Border()),
                new CellFormats(new CellFormat(), new CellFormat { NumberFormatId = 22, ApplyNumberFormat = true })));
            worksheet = ExcelWorksheet.Open(workbook, parameters.SheetName);

            writer = worksheet.OpenWriter();
            writer.WriteStartElement(new Worksheet());
            // Columns must come before SheetData; entry i sizes column i + 1, so widths 30 and 12
            // go to A and B, and later columns keep the default width.
            if (parameters.ColumnProperties.Count > 0)
            {
                writer.WriteElement(new Columns(parameters.ColumnProperties.Select((properties, i) =>
                    new Column { Min = (uint)i + 1, Max = (uint)i + 1, Width = properties.Width, CustomWidth = true })));
            }
            writer.WriteStartElement(new SheetData());
        }

        public void SetColumns(IEnumerable<ColumnInfo> columns)
        {
            // Sorted by Position so that WriteRow pairs the n-th value with the n-th column; a
            // header, when wanted, takes sheet row 1.
            this.columns = columns.OrderBy(c => c.Position).ToList();
            if (parameters.FirstRowContainsHeader)
            {
                WriteRow(this.columns.Select(c => (object)c.Name));
            }
        }

        public void Write(ITableRow row)
        {
            WriteRow(columns.Select(c => row[c]));
        }

        public void Close()
        {
            if (writer != null)
            {
                // Ends SheetData and then Worksheet, the reverse of Open, before the writer is
                // closed and the package saved.
                writer.WriteEndElement(); // SheetData
                writer.WriteEndElement(); // Worksheet
                writer.Close();
                writer = null;
                workbook.SaveChanges();
                workbook.Dispose();
            }
        }

        public void Dispose()
        {
            if (writer != null)
            {
                writer.Close();
                writer = null;
            }
            if (workbook != null)
            {
                workbook.Dispose();
                workbook = null;
            }
        }

        /// <summary>
        /// Values go by column position; a null value leaves its cell out.
        /// </summary>
        private void WriteRow(IEnumerable<object> values)
        {
            writer.WriteStartElement(new Row { RowIndex = rowNumber + 1 });
            var column = 0;
            foreach (var value in values)
            {
                if (value != null)
                {
                    // The reference takes the column's Position, not the loop counter, so a column
                    // at position 2 gets C in every row even when positions are skipped.
                    var cell = new Cell
                    {
                        CellReference = worksheet.GetCellReference(rowNumber, (uint)columns[column].Position),
                        DataType = worksheet.GetCellDataType(value.GetType()),
                        CellValue = new CellValue(worksheet.GetCellValueText(value))
                    };
                    if (value is DateTime)
                    {
                        cell.StyleIndex = DateStyleIndex;
                    }
                    writer.WriteElement(cell);
                }
                // Counted for nulls too, so a left-out cell doesn't shift later values onto other
                // columns.
                column++;
            }
            writer.WriteEndElement();
            rowNumber++;
        }
    }
}
