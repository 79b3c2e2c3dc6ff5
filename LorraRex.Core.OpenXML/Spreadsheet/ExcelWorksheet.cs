/*
 * Reads and writes cell values on one sheet of an ExcelWorkbook. Open picks the editable or
 * read-only subclass and then resolves the sheet's WorksheetPart through the workbook, which
 * caches it for OpenReader and OpenWriter. Helpers convert between A1 or R1C1 references and
 * zero-based row and column numbers. They also map cell text to .NET values using the cell's data
 * type, shared strings and number formats, and map values back to cell text, adding strings to the
 * workbook's shared string list.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace LorraRex.Core.OpenXML.Spreadsheet
{
    public abstract class ExcelWorksheet
    {
        protected ExcelWorkbook workbook;
        private CachedObjects objectCache = new CachedObjects();

        public abstract void SaveChanges();

        /// <summary>
        /// ResolveSheet must run before the worksheet is used, since WorksheetPart stays null until
        /// then. An editable workbook adds a sheet when the name is unknown, while a read-only one
        /// falls back to its first sheet.
        /// </summary>
        public static ExcelWorksheet Open(ExcelWorkbook workbook, string sheetName)
        {
            ExcelWorksheet sheet = null;
            if (workbook.IsEditable)
                sheet = new EditableExcelWorksheet(workbook);
            else
                sheet = new ReadOnlyExcelWorksheet(workbook);
            sheet.ResolveSheet(sheetName);
            return sheet;
        }

        #region Utitliy properties and methods

        public ExcelWorkbook Workbook
        {
            get { return workbook; }
        }

        /// <summary>
        /// Returns a zero-based row: "B3" and "R3C2" both give 2. Only uppercase references without
        /// dollar signs match; anything else throws.
        /// </summary>
        public int GetRowNumber(string cellReference)
        {
            var a1match = A1CellReferenceRegEx.Match(cellReference);
            if (a1match.Success)
            {
                return int.Parse(a1match.Groups[2].Captures[0].Value) - 1;
            }
            var r1c1match = R1C1CellReferenceRegEx.Match(cellReference);
            if (r1c1match.Success)
            {
                return int.Parse(r1c1match.Groups[1].Captures[0].Value) - 1;
            }

            throw new Exception("Invalid cell reference");
        }

        public int GetColumnNumber(string cellReference)
        {
            var a1match = A1CellReferenceRegEx.Match(cellReference);
            if (a1match.Success)
            {
                int columnNumber = 0;
                // Letters are read from last to first as zero-based values. The last letter counts
                // as is, and each earlier letter adds (value + 1) times a growing power of 26. For
                // "AB": B gives 1, then A adds (0 + 1) * 26, for a result of 27. For "AAA" the
                // result is 0 + 26 + 676 = 702.
                var reversedCharValues = a1match.Groups[1].Captures[0].Value.Select(c => c - 'A').Reverse().GetEnumerator();
                if (reversedCharValues.MoveNext())
                {
                    columnNumber = reversedCharValues.Current;
                    int multiplier = 26;
                    while (reversedCharValues.MoveNext())
                    {
                        columnNumber += (reversedCharValues.Current + 1) * multiplier;
                        multiplier *= 26;
                    }
                }
                return columnNumber;
            }

            var r1c1match = R1C1CellReferenceRegEx.Match(cellReference);
            if (r1c1match.Success)
            {
                return int.Parse(r1c1match.Groups[2].Captures[0].Value) - 1;
            }

            throw new Exception("Invalid cell reference");
        }

        public string GetCellReference(uint rowNumber, uint columnNumber, bool a1Format = true)
        {
            if (a1Format)
            {
                var columnStringBuffer = string.Empty;
                int columnNumberWritethrough = (int)columnNumber;
                // Takes zero-based numbers and builds letters from the right, subtracting one
                // after each division. Column 26: 26 % 26 gives 'A', and 26 / 26 - 1 = 0 gives
                // another 'A', then the value reaches -1, so the result is "AA". Row 0 with column
                // 0 gives "A1".
                do
                {
                    string currentChar = ((char)('A' + columnNumberWritethrough % 26)).ToString();
                    columnStringBuffer = currentChar + columnStringBuffer;
                    columnNumberWritethrough = (columnNumberWritethrough / 26) - 1;
                } while (columnNumberWritethrough != -1);

                return string.Format("{0}{1}", columnStringBuffer, rowNumber + 1);
            }
            else
            {
                return string.Format("R{0}C{1}", rowNumber + 1, columnNumber + 1);
            }
        }

        public object GetCellValue(Cell cell)
        {
            var cellValue = cell.CellValue;
            if (cellValue == null)
                return null;

            var strValue = cellValue.Text;
            if (string.IsNullOrWhiteSpace(strValue))
                return null;

            // A shared-string cell stores an index into the workbook's SharedStrings list, not the
            // text itself.
            if (cell.DataType != null && cell.DataType == CellValues.SharedString)
            {
                int stringIndex = int.Parse(strValue);
                return this.Workbook.SharedStrings[stringIndex];
            }

            Type targetType = GetCellValueDataType(cell);
            // A date-typed cell holds ISO 8601 text; a date by number format holds a serial number.
            if (targetType == typeof(DateTime))
                return cell.DataType != null && cell.DataType == CellValues.Date ? DateTime.Parse(strValue, CultureInfo.InvariantCulture) : DateTime.FromOADate(double.Parse(strValue, CultureInfo.InvariantCulture));
            if (targetType == typeof(bool))
                return strValue == "1";

            // The type left here is string or double, so numbers come back as double, parsed with
            // the invariant culture.
            return Convert.ChangeType(strValue, targetType, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Maps a .NET type to the DataType attribute for a new cell. Numeric types and DateTime
        /// return null, meaning no attribute and so a plain number, which matches the serial number
        /// GetCellValueText writes for dates. Any other type throws.
        /// </summary>
        public EnumValue<CellValues> GetCellDataType(Type type)
        {
            if (type == typeof(string))
                return CellValues.SharedString;
            if (type == typeof(bool))
                return CellValues.Boolean;
            if (type == typeof(DateTime)
                || type == typeof(short) || type == typeof(ushort)
                || type == typeof(int) || type == typeof(uint)
                || type == typeof(long) || type == typeof(ulong)
                || type == typeof(float) || type == typeof(double)
                || type == typeof(decimal))
                return null;

            throw new ArgumentException(type.Name + " not supported");
        }

        public string GetCellValueText(object value)
        {
            if (value == null)
                return null;

            Type valueType = value.GetType();

            if (valueType == typeof(bool))
                return ((bool)value) ? "1" : "0";

            if (valueType == typeof(DateTime))
                return ((DateTime)value).ToOADate().ToString(CultureInfo.InvariantCulture);

            // Reuses the first existing index of an equal string and appends only new strings.
            // With three strings and a new value, the result is "3". On an editable workbook the
            // append marks the shared strings for rewriting on SaveChanges.
            if (valueType == typeof(string))
            {
                string valueString = (string)value;
                var sharedStrings = workbook.SharedStrings;
                int index = sharedStrings.IndexOf(valueString);
                if (index == -1)
                {
                    sharedStrings.Add(valueString);
                    index = sharedStrings.Count - 1;
                }
                return index.ToString();
            }

            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Both patterns are anchored and case-sensitive, so lowercase letters or absolute
        /// references such as "$A$1" do not match.
        /// </summary>
        static Regex R1C1CellReferenceRegEx = new Regex(@"^R(\d+)C(\d+)$");
        static Regex A1CellReferenceRegEx = new Regex(@"^([A-Z]+)(\d+)$");

        public OpenXmlReader OpenReader()
        {
            return OpenXmlReader.Create(WorksheetPart);
        }

        public virtual OpenXmlWriter OpenWriter()
        {
            return OpenXmlWriter.Create(WorksheetPart);
        }

        #endregion

        /// <summary>
        /// Null until ResolveSheet runs; OpenReader and OpenWriter depend on it.
        /// </summary>
        protected WorksheetPart WorksheetPart
        {
            get { return objectCache.WorksheetPart; }
        }

        #region Implementation

        private class CachedObjects
        {
            public WorksheetPart WorksheetPart;
        }

        protected ExcelWorksheet(ExcelWorkbook workbook)
        {
            this.workbook = workbook;
        }

        protected void ResolveSheet(string sheetName)
        {
            objectCache.WorksheetPart = workbook.GetWorksheetPart(sheetName);
        }

        private Type GetCellValueDataType(Cell cell)
        {
            if (cell.DataType != null)
            {
                // A Number type does not settle the type: it falls through to the style check, so
                // a number cell may still be read as a date.
                switch (cell.DataType.Value)
                {
                    case CellValues.Number:
                        break;

                    case CellValues.Boolean:
                        return typeof(bool);

                    case CellValues.String:
                    case CellValues.Error:
                    case CellValues.InlineString:
                    case CellValues.SharedString:
                        return typeof(string);

                    case CellValues.Date:
                        return typeof(DateTime);

                    default:
                        return typeof(string);
                }
            }

            if (cell.StyleIndex != null)
            {
                var cellFormat = (CellFormat)this.Workbook.Stylesheet.CellFormats.ElementAt((int)cell.StyleIndex.Value);
                if (cellFormat != null)
                {
                    if (cellFormat.NumberFormatId != null)
                    {
                        var id = cellFormat.NumberFormatId;
                        // Only built-in number format ids 14–22 and 45–47 are taken as dates; a
                        // cell using any other format, including custom ones, is read as a double.
                        if (id >= 14 && id <= 22 || id >= 45 && id <= 47)
                            return typeof(DateTime);
                    }
                }
            }

            return typeof(double);
        }

        #endregion
    }
}
