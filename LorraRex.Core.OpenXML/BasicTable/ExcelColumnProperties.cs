namespace LorraRex.Core.OpenXML.BasicTable
{
    public class ExcelColumnProperties
    {
        /// <summary>
        /// In characters, as Excel measures column widths.
        /// </summary>
        public double Width { get; set; }
    }
}
