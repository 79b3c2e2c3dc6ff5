/*
 * Sets up an Excel table with a header row, a named sheet and a fixed number of columns, each 20
 * wide.
 */
using System.Collections.Generic;
using System.Linq;
using LorraRex.Core.OpenXML.BasicTable;

namespace LorraRex.Reptile.Integration.IQRetail.ExportTargets.Excel
{
    class ExcelBasicTableParameters : DefaultExcelBasicTableParameters
    {
        int numberOfColumns;

        public ExcelBasicTableParameters(string sheetName, int numberOfColumns)
        {
            FirstRowContainsHeader = true;
            SheetName = sheetName;
            this.numberOfColumns = numberOfColumns;
        }

        protected override System.Collections.Generic.IList<ExcelColumnProperties> CreateColumnProperties()
        {
            // Enumerable.Repeat yields the same instance numberOfColumns times, so all columns
            // share one properties object; a count of zero gives an empty list and a negative
            // count throws.
            return Enumerable.Repeat<ExcelColumnProperties>(
                    new ExcelColumnProperties{ Width = 20 }, numberOfColumns
                ).ToList();
        }
    }
}
