using System.Collections.Generic;

namespace LorraRex.Core.OpenXML.BasicTable
{
    /// <summary>
    /// Sheet settings for ExcelBasicTableWriter; subclasses give the column widths.
    /// </summary>
    public class DefaultExcelBasicTableParameters
    {
        private IList<ExcelColumnProperties> columnProperties;

        public string SheetName { get; set; } = "Sheet1";

        /// <summary>
        /// When true, the column names are written as the first row.
        /// </summary>
        public bool FirstRowContainsHeader { get; set; }

        /// <summary>
        /// One entry per column, in column order; created once, on first read.
        /// </summary>
        public IList<ExcelColumnProperties> ColumnProperties
        {
            get { return columnProperties ?? (columnProperties = CreateColumnProperties()); }
        }

        protected virtual IList<ExcelColumnProperties> CreateColumnProperties()
        {
            return new List<ExcelColumnProperties>();
        }
    }
}
