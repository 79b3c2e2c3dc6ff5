/*
 * Runs the Syspro jobs through ProgramRun against the Encore data copied into Data/Encore. It then
 * checks three things: the workbooks the jobs wrote into Dropbox/Imports, the result and error
 * files filed under Dropbox/Exports, and the order XML posted into the stub's folder. Order tests
 * first place sample orders in Dropbox/Exports, either copied from samples/Syspro or built in the
 * test. Each test has its own program copy, so what the stub has posted comes only from the runs
 * inside that test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using LorraRex.Core.BasicTable;
using LorraRex.Core.OpenXML.BasicTable;
using Xunit;

namespace IQRetail.Tests
{
    /// <summary>
    /// The Syspro jobs, run through the exe against the Encore stand-in's data.
    /// </summary>
    public class SysproTests
    {
        static readonly string Samples = Path.Combine(ProgramRun.Root, "samples", "Syspro");

        [Fact]
        public void CustomersExportAddsTheDetailsOfEachCustomerThatHasThem()
        {
            using (var program = new ProgramRun("Syspro"))
            {
                var output = program.Run("/customers");
                string[] header;
                var rows = program.Sheet("Customers.xlsx", out header);

                // The sheet's columns must appear in exactly this order.
                Assert.Equal(new[] { "Customer code", "Name", "Telephone", "Sales rep", "Area", "On hold", "Email" }, header);
                Assert.Equal(new object[] { "0000100", "Bayside Builders", "021 555 1100", "100", "WC", "N", "accounts@bayside.example" }, rows[0]);
                // Only the first two cells of the second row are checked.
                Assert.Equal(new object[] { "S&S01", "Smith & Sons Hardware" }, rows[1].Take(2));
                Assert.Equal(2, rows.Count);
                // Only two rows are expected, and the output has to report the detail failure for
                // customer 0000300, so that failure is logged while the workbook is still written.
                Assert.Contains("Something went wrong while adding details to this customer0000300", output);
            }
        }

        [Fact]
        public void ProductsAndStockLevelsExportARowPerStockItem()
        {
            // With PopulateAllWarehouses on, the stock sheet is expected to hold one column per
            // warehouse after Code.
            using (var program = new ProgramRun("Syspro", new Dictionary<string, string> { { "PopulateAllWarehouses", "true" } }))
            {
                program.Run("/products");
                program.Run("/stockLevels");
                string[] header;

                var products = program.Sheet("Products.xlsx", out header);
                Assert.Equal(new object[] { "A100", "Cement 50kg", "BAG", "BUILD", 98.5 }, products[0]);
                Assert.Equal(3, products.Count);

                var levels = program.Sheet("StockLevels.xlsx", out header);
                Assert.Equal(new[] { "Code", "CT", "DB" }, header);
                // Each row is joined with "|" so whole rows compare as strings, e.g. A100 has 120
                // in CT and 80 in DB.
                Assert.Equal(new[] { "A100|120|80", "A200|14|0", "B300|35|60" }, levels.Select(r => string.Join("|", r)));
            }
        }

        [Fact]
        public void SalesExportTakesTheMerchandiseLinesOfTheOrdersInsideTheDayWindow()
        {
            using (var program = new ProgramRun("Syspro", new Dictionary<string, string> { { "SysproSalesOrderDays", "30" } }))
            {
                // Dates are made relative to now, so the window test gives the same result on any
                // day.
                Func<int, string> daysAgo = days => DateTime.Now.AddDays(-days).ToString("yyyy-MM-dd");
                // Writes the orders query file into company 001's data. Orders 2 and 29 days old
                // are inside the 30-day window and the 31-day one is outside, so only 000501 and
                // 000502 should appear.
                new XElement("SorQrySalesOrders",
                    new XElement("SalesOrderItem", new XElement("SalesOrder", "000501"), new XElement("OrderDate", daysAgo(2))),
                    new XElement("SalesOrderItem", new XElement("SalesOrder", "000502"), new XElement("OrderDate", daysAgo(29))),
                    new XElement("SalesOrderItem", new XElement("SalesOrder", "000388"), new XElement("OrderDate", daysAgo(31))))
                    .Save(Path.Combine(program.Data, "Encore", "001", "SORQSO.xml"));

                program.Run("/sales");
                string[] header;
                // The sales workbook is found by the Sales*.xlsx pattern, and Single needs exactly
                // one match.
                var rows = program.Sheet(Path.GetFileName(Directory.GetFiles(program.Dropbox("Imports"), "Sales*.xlsx").Single()), out header);

                // Only columns 0, 1, 4, 5 and 6 of each row are compared; 000501 gives two lines
                // and 000502 gives one.
                Assert.Equal(new[] { "000501|0000100|A100|10|985", "000501|0000100|B300|4|260", "000502|S&S01|A200|2|900" },
                    rows.Select(r => string.Join("|", r[0], r[1], r[4], r[5], r[6])));
            }
        }

        [Fact]
        public void OrdersArePostedByTheXmlAndTheExcelRouteAndAFailedValidationIsFiledAsFailed()
        {
            using (var program = new ProgramRun("Syspro", new Dictionary<string, string> { { "UseXMLforOrders", "true" } }))
            {
                File.Copy(Path.Combine(Samples, "Exported order 7001.xml"), program.Dropbox("Exports", "Exported order 7001.xml"));
                // Order 7009 is 7001 with customer 0000100 replaced by 9999999, which the back end
                // refuses. Order 7000 holds only an opening tag, so it is not well-formed XML;
                // both are expected in FailedOrderImports.
                File.WriteAllText(program.Dropbox("Exports", "Exported order 7009.xml"),
                    File.ReadAllText(Path.Combine(Samples, "Exported order 7001.xml")).Replace("0000100", "9999999"));
                File.WriteAllText(program.Dropbox("Exports", "Exported order 7000.xml"), "<SalesOrders>");
                program.Run("/orders");

                // Result files are named after the order file with Results.txt or Error.txt
                // appended, e.g. "Exported order 7001.xmlResults.txt".
                Assert.Contains("<Status>Successful</Status>", File.ReadAllText(program.Dropbox("Exports", "SuccessfulOrderImports", "Exported order 7001.xmlResults.txt")));
                Assert.Contains("<Status>Failed</Status>", File.ReadAllText(program.Dropbox("Exports", "FailedOrderImports", "Exported order 7009.xmlError.txt")));
                Assert.True(File.Exists(program.Dropbox("Exports", "FailedOrderImports", "Exported order 7000.xmlError.txt")));

                // Turning UseXMLforOrders off between runs sends the next /orders through the
                // Excel route.
                program.Set("UseXMLforOrders", "false");
                File.Copy(Path.Combine(Samples, "Exported order 7002.xlsx"), program.Dropbox("Exports", "Exported order 7002.xlsx"));
                program.Run("/orders");

                Assert.True(File.Exists(program.Dropbox("Exports", "SuccessfulOrderImports", "Exported order 7002.xlsx")));
                // The Excel order is checked in the posted XML: customer, PO number, and each
                // stock line's code, warehouse, quantity, price and unit.
                var posted = XElement.Load(Path.Combine(program.Data, "Encore", "001", "Posted", "SORTOI-3.xml"));
                Assert.Equal("S&S01", (string)posted.Descendants("Customer").Single());
                Assert.Equal("SKY_7002", (string)posted.Descendants("CustomerPoNumber").Single());
                Assert.Equal(new[] { "A200|DB|2|450|M3", "B300|DB|10|65|BOX" }, posted.Descendants("StockLine")
                    .Select(l => string.Join("|", (string)l.Element("StockCode"), (string)l.Element("Warehouse"), (string)l.Element("OrderQty"), (string)l.Element("Price"), (string)l.Element("OrderUom"))));

                // The same order for a customer the back end refuses.
                using (var stream = File.Create(program.Dropbox("Exports", "Exported order 7010.xlsx")))
                using (var writer = new ExcelBasicTableWriter(new DefaultExcelBasicTableParameters { SheetName = "Orders", FirstRowContainsHeader = true }))
                {
                    writer.Open(stream);
                    // Thirteen columns named "Column 0" to "Column 12" are written, and the row's
                    // 13 values follow them in the same order.
                    writer.SetColumns(Enumerable.Range(0, 13).Select(i => new ColumnInfo("Column " + i, i)));
                    // The customer code 9999999 is the same refused customer as in order 7009, so
                    // this Excel order is expected to end in FailedOrderImports.
                    writer.Write(new BasicTableRow { Values = new object[] { 7010.0, "2026-12-12", "9999999", "Nobody", "HB7010", "Ben Naidoo", "DB", 0.0, "A200", "River Sand 1m3", 2.0, "M3", 450.0 } });
                    writer.Close();
                }
                program.Run("/orders");
                Assert.Contains("<Status>Failed</Status>", File.ReadAllText(program.Dropbox("Exports", "FailedOrderImports", "Exported order 7010.xlsxError.txt")));
            }
        }

        [Fact]
        public void AllRunsEveryExportAndTheOrderImport()
        {
            using (var program = new ProgramRun("Syspro", new Dictionary<string, string> { { "UseXMLforOrders", "true" } }))
            {
                File.Copy(Path.Combine(Samples, "Exported order 7001.xml"), program.Dropbox("Exports", "Exported order 7001.xml"));
                // With an XML order in place, /all must write the three export workbooks and file
                // the order as successful.
                program.Run("/all");

                foreach (var file in new[] { "Customers.xlsx", "Products.xlsx", "StockLevels.xlsx" })
                {
                    Assert.True(File.Exists(program.Dropbox("Imports", file)), file);
                }
                Assert.True(File.Exists(program.Dropbox("Exports", "SuccessfulOrderImports", "Exported order 7001.xml")));
            }
        }

        [Fact]
        public void AWrongCompanyNumberIsRefusedAtLogonAndReported()
        {
            // Company 999 is refused at logon, and the Products workbook must then not be written
            // at all.
            using (var program = new ProgramRun("Syspro", new Dictionary<string, string> { { "CompanyNumber", "999" } }))
            {
                var output = program.Run("/products");

                Assert.Contains("Company '999' is not a valid company", output);
                Assert.False(File.Exists(program.Dropbox("Imports", "Products.xlsx")));
            }
        }
    }
}
