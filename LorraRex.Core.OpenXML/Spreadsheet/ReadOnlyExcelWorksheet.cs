/*
 * Worksheet for workbooks opened without write access. Reading works through the base class, while
 * OpenWriter and SaveChanges throw InvalidOperationException.
 */
using DocumentFormat.OpenXml;
using System;

namespace LorraRex.Core.OpenXML.Spreadsheet
{
    internal class ReadOnlyExcelWorksheet : ExcelWorksheet
    {
        public override OpenXmlWriter OpenWriter()
        {
            throw new InvalidOperationException("Read-only sheet");
        }

        public override void SaveChanges()
        {
            throw new InvalidOperationException("Read-only sheet");
        }

        internal ReadOnlyExcelWorksheet(ExcelWorkbook workbook)
        : base(workbook)
        {
        }
    }
}
