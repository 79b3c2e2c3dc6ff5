/*
 * Base for workbooks over an OpenXML spreadsheet package. The static Open and Create factories
 * pick the editable or read-only subclass. Workbook, Sheets, Stylesheet and SharedStrings are
 * fetched through abstract Get methods on first access and then served from a per-instance cache,
 * so each caller sees the same objects. Subclasses decide whether missing parts are created or
 * reported as errors.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LorraRex.Core.OpenXML.Spreadsheet
{
    public abstract class ExcelWorkbook : IDisposable
    {
        protected SpreadsheetDocument document;
        private CachedObjects objectCache = new CachedObjects();

        public abstract bool IsEditable { get; }
        public abstract void ReplaceStylesheet(Stylesheet newStylesheet);
        public abstract void SaveChanges();

        protected abstract Workbook GetWorkbook();
        protected abstract Sheets GetSheets();
        protected abstract Stylesheet GetStylesheet();
        protected abstract IList<string> GetSharedStrings();
        internal abstract WorksheetPart GetWorksheetPart(string preferedName);

        /// <summary>
        /// The package is opened writable only when isEditable is true, and that flag also selects
        /// the subclass.
        /// </summary>
        public static ExcelWorkbook Open(Stream stream, bool isEditable = true)
        {
            var document = SpreadsheetDocument.Open(stream, isEditable);
            if (isEditable)
                return new EditableExcelWorkbook(document);
            else
                return new ReadOnlyExcelWorkbook(document);
        }

        /// <summary>
        /// Creates a new workbook package on the stream; the parts it needs are added by the
        /// editable getters when first accessed.
        /// </summary>
        public static ExcelWorkbook Create(Stream stream)
        {
            return new EditableExcelWorkbook(
                SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook));
        }

        #region CachedObjectProperties

        /// <summary>
        /// The first access stores the result of GetWorkbook, and later accesses return that same
        /// object. The other cached properties follow the same pattern.
        /// </summary>
        public Workbook Workbook
        {
            get { return objectCache.Workbook = objectCache.Workbook ?? GetWorkbook(); }
        }

        public Sheets Sheets
        {
            get { return objectCache.Sheets = objectCache.Sheets ?? GetSheets(); }
        }

        public Stylesheet Stylesheet
        {
            get { return objectCache.Stylesheet = objectCache.Stylesheet ?? GetStylesheet(); }
        }

        public IList<string> SharedStrings
        {
            get { return objectCache.SharedStrings = objectCache.SharedStrings ?? GetSharedStrings(); }
        }

        private class CachedObjects
        {
            public Workbook Workbook;
            public Sheets Sheets;
            public Stylesheet Stylesheet;
            public IList<string> SharedStrings;
        }

        #endregion

        protected ExcelWorkbook(SpreadsheetDocument document)
        {
            this.document = document;
        }

        /// <summary>
        /// Each shared string item may be split across several text runs; they are joined so index
        /// n yields the full text of item n. Phonetic readings are not part of that text.
        /// </summary>
        protected List<string> ReadSharedStringTableStrings(SharedStringTable sharedStringTable)
        {
            // Count is used only as a capacity hint; the items actually read decide the length of
            // the list.
            var values = sharedStringTable.Count != null ?
                new List<string>((int)sharedStringTable.Count.Value) :
                new List<string>();

            foreach (var item in sharedStringTable.Descendants<SharedStringItem>())
            {
                var texts = item.Descendants<Text>().Where(t => !(t.Parent is PhoneticRun)).Select(t => t.InnerText);
                values.Add(string.Join("", texts));
            }

            return values;
        }

        /// <summary>
        /// Nulls the document after disposing it, so a second Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            if (document != null)
            {
                document.Dispose();
                document = null;
            }
        }
    }
}
