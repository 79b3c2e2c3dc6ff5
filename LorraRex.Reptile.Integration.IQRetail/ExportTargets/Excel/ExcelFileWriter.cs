/*
 * Writes XML entities as rows of an Excel table to a stream. An ExportRow built from a
 * configuration file and a user map defines the columns, and the table writer is sized to that
 * column count. Export opens the writer, lets WriteContent set the columns and write each entity,
 * then closes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorraRex.Core.BasicTable;
using LorraRex.Core.OpenXML.BasicTable;
using System.IO;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Diagnostics;

namespace LorraRex.Reptile.Integration.IQRetail.ExportTargets.Excel
{
    class ExcelFileWriter
    {

        public void Export(Stream stream, IEnumerable<XElement> entities, IDictionary<int, string> users, string sheetName, string configurationFileName)
        {
            EntityTableRow<XElement> dataRow;

            using (var reader = File.OpenText(configurationFileName))
            {
                // The reader is disposed when this block ends, so ExportRow has to take what it
                // needs from the configuration inside its constructor.
                dataRow = new ExportRow(reader, users);
            }
          
            using (var writer = new ExcelBasicTableWriter(new ExcelBasicTableParameters(sheetName, dataRow.Columns.Count)))
            {
                
                writer.Open(stream);
                WriteContent(writer, entities, dataRow);
                writer.Close();
           }
        }

        void WriteContent(IBasicTableWriter writer, IEnumerable<XElement> entities, EntityTableRow<XElement> dataRow)
        {
            writer.SetColumns(dataRow.Columns.Cast<ColumnInfo>());

            foreach (var entity in entities)
            {
                Trace.WriteLine(entity);
                // One row object serves every entity; only CurrentValue changes before each Write.
                dataRow.CurrentValue = entity;
                writer.Write(dataRow);
            }
        }
    }
}
