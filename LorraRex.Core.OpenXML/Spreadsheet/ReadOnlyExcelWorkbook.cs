/*
 * Workbook over a package opened without write access. Parts are never created: a missing
 * workbook, sheet list or stylesheet raises an exception through ExcelHelpers. Every mutating call
 * throws InvalidOperationException.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorraRex.Core.OpenXML.Spreadsheet
{
    internal class ReadOnlyExcelWorkbook : ExcelWorkbook
    {
        internal ReadOnlyExcelWorkbook(SpreadsheetDocument document)
        : base(document)
        {
        }

        public override bool IsEditable
        {
            get { return false; }
        }

        public override void ReplaceStylesheet(Stylesheet newStylesheet)
        {
            throw new InvalidOperationException("Read-only workbook");
        }

        public override void SaveChanges()
        {
            throw new InvalidOperationException("Read-only workbook");
        }

        protected override Workbook GetWorkbook()
        {
            return ExcelHelpers.AssertExists(
                ExcelHelpers.AssertExists(document.WorkbookPart).Workbook);
        }

        protected override Sheets GetSheets()
        {
            return ExcelHelpers.AssertExists(Workbook.Sheets);
        }

        protected override Stylesheet GetStylesheet()
        {
            return ExcelHelpers.AssertExists(
                ExcelHelpers.AssertExists(Workbook.WorkbookPart.WorkbookStylesPart).Stylesheet);
        }

        protected override IList<string> GetSharedStrings()
        {
            // A missing shared string part or table is not an error here; it yields an empty list.
            var sharedStringsPart = Workbook.WorkbookPart.SharedStringTablePart;
            if (sharedStringsPart != null)
            {
                var sharedStringTable = sharedStringsPart.SharedStringTable;
                if (sharedStringTable != null)
                {
                    // The read-only wrapper makes the list reject additions.
                    return ReadSharedStringTableStrings(sharedStringTable).AsReadOnly();
                }
            }

            return new List<string>();
        }

        internal override WorksheetPart GetWorksheetPart(string preferedName)
        {
            // An unknown name falls back to the first Sheet in the workbook. An exception is
            // thrown only when there are no sheets or the referenced part is missing.
            var sheet = this.Workbook.Descendants<Sheet>().FirstOrDefault(s => s.Name == preferedName) ??
                this.Workbook.Descendants<Sheet>().FirstOrDefault();
            ExcelHelpers.AssertExists(sheet);

            return ExcelHelpers.AssertExists(
                (WorksheetPart)Workbook.WorkbookPart.GetPartById(sheet.Id));
        }
    }
}
