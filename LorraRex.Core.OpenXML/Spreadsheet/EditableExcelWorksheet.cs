/*
 * Saves the worksheet XML and then calls the workbook's SaveChanges, so shared strings and the
 * workbook are saved too.
 */
namespace LorraRex.Core.OpenXML.Spreadsheet
{
    internal class EditableExcelWorksheet : ExcelWorksheet
    {
        public override void SaveChanges()
        {
            WorksheetPart.Worksheet.Save();
            Workbook.SaveChanges();
        }

        internal EditableExcelWorksheet(ExcelWorkbook workbook)
        : base(workbook)
        {
        }
    }
}
