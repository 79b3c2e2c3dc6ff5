using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Spreadsheet;
using LorraRex.Core.BasicTable;
using LorraRex.Core.OpenXML.Spreadsheet;

namespace LorraRex.Core.OpenXML.BasicTable
{
    /// <summary>
    /// Reads one sheet of a workbook as a table. The sheet is read on the first access to Columns
    /// or RowValues, so the settings must be made before that.
    /// </summary>
    public class ExcelBasicTableReader : IBasicTableReader, IDisposable
    {
        private ExcelWorkbook workbook;
        private IList<ColumnInfo> columns;
        private IList<ITableRow> rows;

        public ExcelBasicTableReader(Stream stream)
        {
            workbook = ExcelWorkbook.Open(stream, false);
            RemoveEmptyRows = true;
        }

        public bool FirstRowContainsHeader { get; set; }

        /// <summary>
        /// Null, or a name no sheet has, reads the first sheet.
        /// </summary>
        public string SheetName { get; set; }

        /// <summary>
        /// When true (the default), rows without a value are left out.
        /// </summary>
        public bool RemoveEmptyRows { get; set; }

        /// <summary>
        /// The header row's names, or the column letters when there is no header row.
        /// </summary>
        public IList<ColumnInfo> Columns
        {
            get
            {
                Read();
                return columns;
            }
        }

        /// <summary>
        /// One value per column, by position: numbers as double, text as string, dates as
        /// DateTime, booleans as bool, empty cells null.
        /// </summary>
        public IEnumerable<ITableRow> RowValues
        {
            get
            {
                Read();
                return rows;
            }
        }

        public void Dispose()
        {
            if (workbook != null)
            {
                workbook.Dispose();
                workbook = null;
            }
        }

        private void Read()
        {
            if (rows != null)
                return;

            var sheet = ExcelWorksheet.Open(workbook, SheetName);
            var sheetRows = new List<BasicTableRow>();
            using (var reader = sheet.OpenReader())
            {
                while (reader.Read())
                {
                    if (reader.ElementType != typeof(Row) || !reader.IsStartElement)
                        continue;

                    var row = (Row)reader.LoadCurrentElement();
                    var values = new Dictionary<int, object>();
                    var position = -1;
                    foreach (var cell in row.Elements<Cell>())
                    {
                        position = cell.CellReference != null ? sheet.GetColumnNumber(cell.CellReference) : position + 1;
                        values[position] = sheet.GetCellValue(cell);
                    }
                    sheetRows.Add(new BasicTableRow
                    {
                        RowNumber = row.RowIndex != null ? (int)row.RowIndex.Value : sheetRows.Count + 1,
                        Values = Enumerable.Range(0, position + 1).Select(i => values.ContainsKey(i) ? values[i] : null).ToArray()
                    });
                }
            }

            if (FirstRowContainsHeader && sheetRows.Count > 0)
            {
                columns = sheetRows[0].Values.Select((name, i) => new ColumnInfo(Convert.ToString(name), i)).ToList();
                sheetRows.RemoveAt(0);
            }
            else
            {
                var width = sheetRows.Select(r => r.Values.Length).DefaultIfEmpty(0).Max();
                columns = Enumerable.Range(0, width).Select(i => new ColumnInfo(sheet.GetCellReference(0, (uint)i).TrimEnd('1'), i)).ToList();
            }

            foreach (var row in sheetRows)
            {
                var values = row.Values;
                row.Values = new object[columns.Count];
                Array.Copy(values, row.Values, Math.Min(values.Length, columns.Count));
            }

            rows = sheetRows
                .Where(r => !RemoveEmptyRows || r.Values.Any(v => v != null && !string.IsNullOrWhiteSpace(v.ToString())))
                .Cast<ITableRow>()
                .ToList();
        }
    }
}
