/*
 * Gives write access to a spreadsheet package. Missing parts (workbook, sheets, styles, shared
 * strings) are created on first use rather than reported. Shared strings are kept as an observable
 * list that sets a dirty flag whenever it changes. SaveChanges rewrites the whole shared string
 * part only when that flag is set, then saves the workbook XML. Worksheets asked for by an unknown
 * name are added as new sheets.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace LorraRex.Core.OpenXML.Spreadsheet
{
    internal class EditableExcelWorkbook : ExcelWorkbook
    {
        /// <summary>
        /// Set by the list's change handler and cleared when the list is first loaded or after the
        /// table is rewritten, so an unchanged table is never rewritten.
        /// </summary>
        private bool sharedStringsModified = false;

        internal EditableExcelWorkbook(SpreadsheetDocument document)
        : base(document)
        {
        }

        public override bool IsEditable
        {
            get { return true; }
        }

        public override void ReplaceStylesheet(Stylesheet newStylesheet)
        {
            // The existing stylesheet element is emptied and refilled with deep clones of the new
            // one's children. This keeps the object held in the base class cache valid, because
            // that object stays attached to its part, and it leaves newStylesheet unchanged. Save
            // then writes the result to the styles part.
            var stylesheet = Stylesheet;
            stylesheet.RemoveAllChildren();
            stylesheet.Append(newStylesheet.ChildElements.Select(
                c => c.CloneNode(true)));
            stylesheet.Save();
        }

        public override void SaveChanges()
        {
            // The old shared string part is deleted and a new one is streamed with one
            // SharedStringItem per list entry, in list order. List position therefore matches the
            // index stored in cells. A single item element is reused, and only its text changes
            // between writes.
            if (sharedStringsModified)
            {
                var originalSharedStringsPart = Workbook.WorkbookPart.SharedStringTablePart;
                this.Workbook.WorkbookPart.DeletePart(originalSharedStringsPart);
                var sharedStringsPart = this.Workbook.WorkbookPart.AddNewPart<SharedStringTablePart>();

                using (var stringTableWriter = OpenXmlWriter.Create(sharedStringsPart))
                {
                    stringTableWriter.WriteStartElement(new SharedStringTable());
                    var element = new SharedStringItem { Text = new Text() };
                    foreach (string sharedString in this.SharedStrings)
                    {
                        element.Text.Text = sharedString;
                        stringTableWriter.WriteElement(element);
                    }
                    stringTableWriter.WriteEndElement();
                }
                // Reading SharedStringTable loads the XML just streamed into the part, and Save
                // writes it back.
                sharedStringsPart.SharedStringTable.Save();
                sharedStringsModified = false;
            }

            Workbook.Save();
        }

        /// <summary>
        /// Creating the part and root element when they are absent lets a workbook built with
        /// Create on an empty stream be used at once.
        /// </summary>
        protected override Workbook GetWorkbook()
        {
            var workbookPart = document.WorkbookPart;
            if (workbookPart == null)
            {
                workbookPart = document.AddWorkbookPart();
            }

            if (workbookPart.Workbook == null)
            {
                workbookPart.Workbook = new Workbook();
            }

            return workbookPart.Workbook;
        }

        protected override Sheets GetSheets()
        {
            var sheets = Workbook.Sheets;
            if (sheets == null)
            {
                sheets = Workbook.Sheets = new Sheets();
            }
            return sheets;
        }

        protected override Stylesheet GetStylesheet()
        {
            var stylesPart = Workbook.WorkbookPart.WorkbookStylesPart;
            if (stylesPart == null)
            {
                stylesPart = Workbook.WorkbookPart.AddNewPart<WorkbookStylesPart>();
                stylesPart.Stylesheet = new Stylesheet();
            }
            return stylesPart.Stylesheet;
        }

        protected override IList<string> GetSharedStrings()
        {
            var sharedStringsPart = Workbook.WorkbookPart.SharedStringTablePart;
            if (sharedStringsPart == null)
            {
                sharedStringsPart = Workbook.WorkbookPart.AddNewPart<SharedStringTablePart>();
            }

            var sharedStringTable = sharedStringsPart.SharedStringTable;
            if (sharedStringTable == null)
            {
                sharedStringTable = new SharedStringTable();
                sharedStringsPart.SharedStringTable = sharedStringTable;
            }

            // Change events are wired only after the list is filled from the table, so loading
            // does not mark it dirty. The base class caches this list, so this method runs once
            // per workbook.
            var strings = new ObservableCollection<string>(ReadSharedStringTableStrings(sharedStringTable));
            strings.CollectionChanged += SharedStringsChangedEventHandler;
            this.sharedStringsModified = false;
            return strings;
        }

        internal override WorksheetPart GetWorksheetPart(string preferedName)
        {
            WorksheetPart worksheetPart = null;
            var sheet = this.Sheets.Descendants<Sheet>().FirstOrDefault(s => s.Name == preferedName);
            if (sheet == null)
            {
                worksheetPart = Workbook.WorkbookPart.AddNewPart<WorksheetPart>();
                // The new sheet gets the largest existing SheetId plus one: with ids 1 and 3 it
                // gets 4, and with no sheets it gets 1. The relationship id links the Sheet entry
                // to the new part.
                uint sheetId = (this.Workbook.Sheets.Descendants<Sheet>().Max(s => (uint?)s.SheetId) ?? 0u) + 1;

                sheet = new Sheet
                {
                    Id = Workbook.WorkbookPart.GetIdOfPart(worksheetPart),
                    SheetId = sheetId,
                    Name = preferedName
                };

                this.Sheets.Append(sheet);
            }

            if (worksheetPart == null)
            {
                // Reached only for an existing sheet; its Id attribute is the relationship id of
                // the worksheet part.
                worksheetPart = (WorksheetPart)Workbook.WorkbookPart.GetPartById(sheet.Id);
                if (worksheetPart == null)
                    throw new Exception("Error in excel document. Cannot find worksheet part from sheet");
            }

            return worksheetPart;
        }

        private void SharedStringsChangedEventHandler(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.sharedStringsModified = true;
        }
    }
}
