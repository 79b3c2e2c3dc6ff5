/*
 * Exercises the Palladium jobs end to end: exports are read back from the Imports workbooks, and
 * imports are checked by the XML documents the back end stores under Processed. Some tests rewrite
 * the back end's data or the run's settings before calling Run. Documents come from sample files
 * or from a one-row workbook built by WriteOrder. Processed loads a stored document by its kind
 * and its number. Numbers restart at 1 for each kind and count up within it.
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
    /// The Palladium jobs, run through the exe against the PallIntegration stand-in's data.
    /// </summary>
    public class PalladiumTests
    {
        static readonly string Samples = Path.Combine(ProgramRun.Root, "samples", "Palladium");

        static void Drop(ProgramRun program, string sample, string name)
        {
            // Always takes an explicit target name. This lets the same sample be dropped as an
            // order, a quote or a credit note.
            File.Copy(Path.Combine(Samples, sample), program.Dropbox("Exports", name));
        }

        static XElement Processed(ProgramRun program, string kind, int number)
        {
            // Loads Processed/kind-number.xml. It throws if that document was never stored.
            return XElement.Load(Path.Combine(program.Data, "PallIntegration", "001", "Processed", kind + "-" + number + ".xml"));
        }

        [Fact]
        public void CustomersExportHasARowPerShippingLocation()
        {
            using (var program = new ProgramRun("Palladium"))
            {
                program.Run("/customers");
                string[] header;
                var rows = program.Sheet("Customers.xlsx", out header);

                Assert.Equal(new[] { "Customer code", "Name", "Street", "City", "Terms", "Ship to", "Ship to street", "Ship to city" }, header);
                // A customer with two shipping locations gets two rows. Customers without one keep
                // a single row with an empty Ship to.
                Assert.Equal(new[] { "C1001|Main shop", "C1001|Depot", "C1002|", "C1003|" }, rows.Select(r => r[0] + "|" + r[5]));
                Assert.Equal(new object[] { "C1001", "Riverside Pharmacy", "5 River Road", "Stellenbosch", "30 Days", "Depot", "18 Industria Street", "Paarl" }, rows[1]);
            }
        }

        [Fact]
        public void ProductsStockLevelsAndSalesRepsExportARowPerRecord()
        {
            using (var program = new ProgramRun("Palladium", new Dictionary<string, string> { { "PopulateAllWarehouses", "true" } }))
            {
                program.Run("/products");
                program.Run("/stockLevels");
                program.Run("/salesreps");
                string[] header;

                Assert.Equal(new object[] { "P-300", "Gloves box of 100", "Protective", "BOX", "ZERO", 95.0 }, program.Sheet("Products.xlsx", out header)[2]);
                // With PopulateAllWarehouses on, each row is the code followed by one quantity per
                // warehouse column, including zeros.
                Assert.Equal(new[] { "P-100|150|30", "P-200|80|0", "P-300|40|25" }, program.Sheet("StockLevels.xlsx", out header).Select(r => string.Join("|", r)));
                Assert.Equal(new[] { "Code", "MAIN", "STORE2" }, header);
                Assert.Equal(new[] { "R01|Thandi Dlamini|thandi@example.com|082 555 0111", "R02|Pieter Botha|pieter@example.com|083 555 0222" },
                    program.Sheet("SalesReps.xlsx", out header).Select(r => string.Join("|", r)));
            }
        }

        [Fact]
        public void SalesExportWritesTheInvoicesAndOrdersInsideTheDayWindowARowPerLine()
        {
            using (var program = new ProgramRun("Palladium", new Dictionary<string, string> { { "PalladiumSalesOrderDays", "30" } }))
            {
                foreach (var file in new[] { "salesOrders.xml", "salesInvoices.xml" })
                {
                    var path = Path.Combine(program.Data, "PallIntegration", "001", file);
                    var documents = XElement.Load(path);
                    // Each successive document is dated 40 days further back: 1, 41, 81 days and
                    // so on. Only the first one in each file falls inside the 30-day window.
                    var age = 1;
                    foreach (var date in documents.Descendants("docDate"))
                    {
                        date.Value = DateTime.Now.AddDays(-age).ToString("yyyy-MM-dd");
                        age += 40;
                    }
                    documents.Save(path);
                }
                program.Run("/sales");
                string[] header;

                // One order inside the window, with a row per line. The same product can appear on
                // two lines at different prices.
                Assert.Equal(new[] { "SO-501|P-100|2|49.8", "SO-501|P-200|1|18.5", "SO-501|P-200|1|18" },
                    program.Sheet("Orders.xlsx", out header).Select(r => string.Join("|", r[0], r[3], r[4], r[6])));
                Assert.Equal(new[] { "IN-801|C1003|P-300" }, program.Sheet("Invoices.xlsx", out header).Select(r => string.Join("|", r[0], r[2], r[3])));
                // The kept order number is also written to a text file in Imports.
                Assert.Contains("SO-501", File.ReadAllText(program.Dropbox("Imports", "SalesOrders.txt")));
            }
        }

        [Fact]
        public void OrdersGoInAsOrdersOrAsInvoicesByOrderIntegrationType()
        {
            using (var program = new ProgramRun("Palladium", new Dictionary<string, string> { { "OrderIntegrationType", "SalesOrders" } }))
            {
                // The same workbook goes in twice under different names, once per integration
                // type, to compare the two routes.
                Drop(program, "Exported order P1001.xlsx", "Exported order P1001.xlsx");
                program.Run("/orders");
                // The setting changes between runs on the same program, so the second run picks up
                // the new type.
                program.Set("OrderIntegrationType", "SalesInvoices");
                Drop(program, "Exported order P1001.xlsx", "Exported order P1001b.xlsx");
                program.Run("/orders");

                Assert.Equal("P1001", (string)Processed(program, "SalesOrder", 1).Element("docNo"));
                Assert.Equal("P1001", (string)Processed(program, "SalesInvoice", 1).Element("docNo"));
                // The success file records the back end's reply, and its errorMessage element is
                // empty.
                Assert.Contains("<errorMessage></errorMessage>", File.ReadAllText(program.Dropbox("Exports", "SuccessfulOrderImports", "Exported order P1001b.xlsxSuccess.txt")));

                var document = Processed(program, "SalesOrder", 1);
                Assert.Equal("C1001", (string)document.Element("custNumber"));
                // 4 x 22.41 + 2 x 95.00, less 10%, plus the 15% VAT less 10%
                Assert.Equal(279.64m, (decimal)document.Element("subTotal"));
                // The total is 9.7874 above the subtotal, and the comment above shows how it is
                // built.
                Assert.Equal(289.4274m, (decimal)document.Element("total"));
                // The stored unit price is the list price from the sheet, 24.90, while the
                // discounted 22.41 is used only in the totals. The location and tax code come out
                // per line.
                Assert.Equal(new[] { "P-100|4|24.90|MAIN|VAT", "P-300|2|95|MAIN|ZERO" }, document.Descendants("line").Select(l =>
                    string.Join("|", (string)l.Element("partNumber"), (string)l.Element("qty"), (string)l.Element("unitPrice"), (string)l.Element("location"), (string)l.Element("taxCode"))));
            }
        }

        [Theory]
        [InlineData("/orders", "Exported order", "SalesOrder", "SuccessfulOrderImports")]
        [InlineData("/quotes", "Exported quote", "SalesQuote", "SuccessfulQuoteImports")]
        [InlineData("/quotesfreehand", "Exported quote", "SalesFHQuote", "SuccessfulQuoteImports")]
        [InlineData("/creditnotes", "Exported credit", "CreditNote", "SuccessfulCreditNoteImports")]
        public void EachDocumentKindGoesInByTheExcelAndTheTextRoute(string command, string prefix, string kind, string successFolder)
        {
            using (var program = new ProgramRun("Palladium"))
            {
                // First the workbook route, then the same command with -xml takes a text file.
                // Each document kind is numbered 1 and then 2.
                Drop(program, "Exported order P1001.xlsx", prefix + " P1001.xlsx");
                program.Run(command);
                Drop(program, "Exported order P1002.txt", prefix + " P1002.txt");
                program.Run(command, "-xml");

                Assert.True(File.Exists(program.Dropbox("Exports", successFolder, prefix + " P1001.xlsxSuccess.txt")));
                var fromWorkbook = Processed(program, kind, 1);
                Assert.Equal("P1001", (string)fromWorkbook.Element("docNo"));
                // Credit notes store quantities as negatives, so a 4 in the sheet becomes -4.
                Assert.Equal(kind == "CreditNote" ? "-4" : "4", (string)fromWorkbook.Descendants("qty").First());
                Assert.Equal("P1002", (string)Processed(program, kind, 2).Element("docNo"));
                // Exactly two stored documents, so neither route submitted anything more.
                Assert.Equal(2, Directory.GetFiles(Path.Combine(program.Data, "PallIntegration", "001", "Processed")).Length);
            }
        }

        [Fact]
        public void AnOrderForAnUnknownCustomerIsFiledAsFailed()
        {
            using (var program = new ProgramRun("Palladium"))
            {
                WriteOrder(program, "Exported order P9001.xlsx", "C9999", withPrices: true);
                program.Run("/orders");

                Assert.Contains("Customer not found on Palladium!", File.ReadAllText(program.Dropbox("Exports", "FailedOrderImports", "Exported order P9001.xlsxError.txt")));
                // The Processed folder is never created, so nothing reached the back end for this
                // order.
                Assert.False(Directory.Exists(Path.Combine(program.Data, "PallIntegration", "001", "Processed")));
            }
        }

        [Fact]
        public void AFileWithoutUnitPricesIsSubmittedWithoutPricing()
        {
            using (var program = new ProgramRun("Palladium"))
            {
                WriteOrder(program, "Exported order P1003.xlsx", "C1003", withPrices: false);
                program.Run("/orders");

                var document = Processed(program, "SalesOrder", 1);
                Assert.Equal("C1003", (string)document.Element("custNumber"));
                // Without price columns the document carries no total and no unit prices. The line
                // keeps its unit of measure from the sheet.
                Assert.Null(document.Element("total"));
                Assert.Null(document.Descendants("unitPrice").FirstOrDefault());
                Assert.Equal(new[] { "P-200|3|BOTTLE" }, document.Descendants("line").Select(l => string.Join("|", (string)l.Element("partNumber"), (string)l.Element("qty"), (string)l.Element("unitOfMeasure"))));
            }
        }

        static void WriteOrder(ProgramRun program, string name, string customer, bool withPrices)
        {
            // The base columns hold one line of one order. The price columns are added only when
            // withPrices is set, so the header and the values stay the same length.
            var header = new List<string> { "ID", "User", "Date", "Customer code", "Reference", "VAT", "Product code", "Unit name", "Quantity" };
            var values = new List<object> { "P9", "Anna Mokoena", "2026-12-12", customer, "Test", 0.15, "P-200", "BOTTLE", 3.0 };
            if (withPrices)
            {
                header.AddRange(new[] { "Discount", "Unit price", "List price" });
                values.AddRange(new object[] { 0.0, 18.5, 18.5 });
            }
            using (var stream = File.Create(program.Dropbox("Exports", name)))
            using (var writer = new ExcelBasicTableWriter(new DefaultExcelBasicTableParameters { FirstRowContainsHeader = true }))
            {
                writer.Open(stream);
                // Column index i matches each value's position in the row.
                writer.SetColumns(header.Select((h, i) => new ColumnInfo(h, i)));
                writer.Write(new BasicTableRow { Values = values.ToArray() });
                // Close runs before the streams are disposed, so the workbook is complete before
                // the program reads it.
                writer.Close();
            }
        }

        [Fact]
        public void TestSetupAndAllRunTheExports()
        {
            using (var program = new ProgramRun("Palladium"))
            {
                program.Run("/testsetup");
                foreach (var file in new[] { "Customers.xlsx", "Products.xlsx", "StockLevels.xlsx" })
                {
                    Assert.True(File.Exists(program.Dropbox("Imports", file)), file);
                    // Deleting these makes the /all check below prove that /all wrote them again
                    // itself.
                    File.Delete(program.Dropbox("Imports", file));
                }

                program.Run("/all");
                // /all also writes the two sales workbooks, which /testsetup does not check.
                foreach (var file in new[] { "Customers.xlsx", "Products.xlsx", "StockLevels.xlsx", "Invoices.xlsx", "Orders.xlsx" })
                {
                    Assert.True(File.Exists(program.Dropbox("Imports", file)), file);
                }
            }
        }
    }
}
