/*
 * Checks each IQRetail export job by running the built program with one command switch and reading
 * back the workbook, CSV or console output it leaves. Some tests first change the back end's XML
 * data or the program's config files in the run's own folders, so only that run sees the change.
 * Sheet returns the header and the rows of an Imports workbook. Rows hold strings or doubles, with
 * null for blank cells, and the assertions compare against those values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace IQRetail.Tests
{
    /// <summary>
    /// The IQRetail exports, run through the exe against the IQEntAPI stand-in's data.
    /// </summary>
    public class IQRetailTests
    {
        [Fact]
        public void CustomersExportHasARowPerDebtorWithItsRepresentativeAndAddress()
        {
            using (var program = new ProgramRun("IQRetail"))
            {
                // A Boolean column whose element only CASH01 has.
                File.AppendAllText(Path.Combine(program.Home, "Config", "Customers.txt"), "Boolean\tOn_Hold\tOn hold\n");
                var debtors = Path.Combine(program.Data, "IQEntAPI", "001", "IQ_API_Request_Debtor.xml");
                // Inserts On_Hold right after CASH01's account code, so every other debtor lacks
                // the element.
                File.WriteAllText(debtors, File.ReadAllText(debtors).Replace("<Debtor_Account>CASH01</Debtor_Account>", "<Debtor_Account>CASH01</Debtor_Account><On_Hold>true</On_Hold>"));
                program.Run("/customers");
                string[] header;
                var rows = program.Sheet("Customers.xlsx", out header);

                Assert.Equal(new[] { "Customer code", "Name", "Address", "Telephone", "Credit limit", "Balance", "Sales rep", "Delivery address", "On hold" }, header);
                Assert.Equal(new[] { "CASH01", "TRADE02", "SPAR03" }, rows.Select(r => r[0]));
                // Numbers come back as doubles, and the On hold cell is null for a debtor without
                // the element. The address lines are joined with newlines.
                Assert.Equal(new object[] { "TRADE02", "Smith & Sons Trading", "4 Dock Street\nHarbour Park\nDurban\n4001", "031 555 0202", 20000.0, 0.0, "Ben Naidoo", "Warehouse 3, 4 Dock Street, Durban", null }, rows[1]);
                // A debtor with two telephone numbers gets them joined by a comma in one cell.
                Assert.Equal("021 555 0101,082 555 0101", rows[0][3]);
                Assert.Equal("true", rows[0][8]);
            }
        }

        [Fact]
        public void ProductsExportHasARowPerStockItem()
        {
            using (var program = new ProgramRun("IQRetail"))
            {
                // Both commands must give the same sheet.
                foreach (var command in new[] { "/products", "/productsiter" })
                {
                    // The old file is deleted first, so the second pass checks what its own
                    // command wrote and not what the first left behind.
                    File.Delete(program.Dropbox("Imports", "Products.xlsx"));
                    program.Run(command);
                    string[] header;
                    var rows = program.Sheet("Products.xlsx", out header);

                    Assert.Equal(new[] { "Code", "Name", "Department", "Barcode", "Pack size", "Price", "On hand" }, header);
                    Assert.Equal(new[] { "1001", "1002", "2001", "2002" }, rows.Select(r => r[0]));
                    Assert.Equal(new object[] { "1002", "Instant Coffee 200g - Case", "Beverages", "6001001002", 6.0, 89.99, 18.0 }, rows[1]);
                }
            }
        }

        [Fact]
        public void ProductPicturesAreWrittenForTheItemsThatHaveOne()
        {
            using (var program = new ProgramRun("IQRetail"))
            {
                // Item 2001 has no picture element at all, 2002 an empty one.
                var stock = Path.Combine(program.Data, "IQEntAPI", "001", "IQ_API_Request_Stock.xml");
                // The count of 1 removes only the first empty Picture element, which leaves the
                // case described above.
                File.WriteAllText(stock, new Regex("<Picture></Picture>").Replace(File.ReadAllText(stock), "", 1));
                var output = program.Run("/productpictures");

                // Sorted by name, because GetFiles gives no order.
                var pictures = Directory.GetFiles(program.Dropbox("Imports", "Products")).Select(Path.GetFileName).OrderBy(n => n);
                Assert.Equal(new[] { "1001 Picture.jpg", "1002 Picture.jpg" }, pictures);
                var bytes = File.ReadAllBytes(program.Dropbox("Imports", "Products", "1001 Picture.jpg"));
                // 0xFF 0xD8 is the start-of-image marker of a JPEG file, which shows real image
                // bytes were written.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, bytes.Take(2));
                Assert.Contains("No image for product 2001", output);
                Assert.Contains("No image for product 2002", output);
            }
        }

        [Theory]
        [InlineData("true", new[] { "Code", "Main Warehouse", "Branch Warehouse" }, new[] { "1001", "30", "10" })]
        [InlineData("false", new[] { "Code", "Quantity" }, new[] { "1001", "40" })]
        public void StockLevelsExportTakesTheMapPopulateAllWarehousesPicks(string populateAllWarehouses, string[] columns, string[] firstRow)
        {
            // The setting decides whether each warehouse gets its own column or all stock is
            // summed into one Quantity column. For item 1001 that sum is 30 + 10 = 40.
            using (var program = new ProgramRun("IQRetail", new Dictionary<string, string> { { "PopulateAllWarehouses", populateAllWarehouses } }))
            {
                program.Run("/stockLevels");
                string[] header;
                var rows = program.Sheet("StockLevels.xlsx", out header);

                Assert.Equal(columns, header);
                Assert.Equal(4, rows.Count);
                Assert.Equal(firstRow, rows[0].Select(v => v.ToString()));
            }
        }

        [Theory]
        [InlineData("/sales", "Sales.xlsx", new[] { "SO0101", "SO0101", "SO0101", "SO0102" }, new[] { "1001", "2001", "2002", "1002" })]
        public void SalesExportsHaveARowPerItem(string command, string file, string[] documents, string[] products)
        {
            using (var program = new ProgramRun("IQRetail"))
            {
                program.Run(command);
                string[] header;
                var rows = program.Sheet(file, out header);

                Assert.Equal(documents, rows.Select(r => r[0]));
                Assert.Equal(products, rows.Select(r => r[3]));
                // The cells here come back as strings, so they are parsed first. Quantity times
                // price must equal the line total to two decimal places, in every row.
                Assert.All(rows, r => Assert.Equal(double.Parse((string)r[4]) * double.Parse((string)r[5]), double.Parse((string)r[6]), 2));
            }
        }

        [Theory]
        [InlineData("/dealsbygd", "DealsByGroupDepartment.xlsx", "RETAIL", "Beverages")]
        [InlineData("/dealsbygp", "DealsByGroupProduct.xlsx", "RETAIL", "1001")]
        [InlineData("/dealsbydp", "DealsByDebtorProduct.xlsx", "CASH01", "1002")]
        [InlineData("/dealsbydd", "DealsByDebtorDepartment.xlsx", "SPAR03", "Groceries")]
        [InlineData("/dealsbyitemized", "DealsItemized.xlsx", "CASH01", "1001")]
        public void EachDealsExportTakesItsOwnKindOfContractPrice(string command, string file, string firstKey, string secondKey)
        {
            using (var program = new ProgramRun("IQRetail"))
            {
                program.Run(command);
                string[] header;
                var rows = program.Sheet(file, out header);

                // The itemized deals file has one row more than each grouped one. The first two
                // cells of the first row are the key pair each kind groups by.
                Assert.Equal(command == "/dealsbyitemized" ? 3 : 2, rows.Count);
                Assert.Equal(new object[] { firstKey, secondKey }, rows[0].Take(2));
            }
        }

        [Fact]
        public void InvoicesExportLeavesOutTheInvoicesDatedBeforeIQInvoiceDays()
        {
            using (var program = new ProgramRun("IQRetail", new Dictionary<string, string> { { "IQInvoiceDays", "30" } }))
            {
                var file = Path.Combine(program.Data, "IQEntAPI", "001", "IQ_API_Request_Document_Invoice.xml");
                // Moves one invoice date to a day just outside the 30-day window and the other to
                // one just inside it, relative to today, so the test does not depend on the date
                // it runs.
                File.WriteAllText(file, File.ReadAllText(file)
                    .Replace("2026-12-05", DateTime.Today.AddDays(-31).ToString("yyyy-MM-dd"))
                    .Replace("2026-12-07", DateTime.Today.AddDays(-29).ToString("yyyy-MM-dd")));
                program.Run("/invoices");
                string[] header;
                var rows = program.Sheet("Invoices.xlsx", out header);

                // Both rows belong to the one invoice kept in the window. It has one row per item.
                Assert.Equal(new[] { "IN0202", "IN0202" }, rows.Select(r => r[0]));
                Assert.Equal(new[] { "1002", "2001" }, rows.Select(r => r[3]));
            }
        }

        [Fact]
        public void SqlExportsWriteTheColumnsAndRowsEachQuerySelects()
        {
            using (var program = new ProgramRun("IQRetail"))
            {
                File.WriteAllText(Path.Combine(program.Home, "Config", "SQLQueries.txt"),
                    "SELECT CODE FROM STOCK;Codes.csv;\nSELECT CODE, DESCRIPTION FROM STOCK WHERE ONHAND = 0;Empty.csv;\n");
                var output = program.Run("/sqlexports");

                Assert.Equal(new[] { "CODE", "1001", "1002", "2001", "2002" }, File.ReadAllLines(program.Dropbox("Imports", "Codes.csv")));
                Assert.Equal(new[] { "CODE,DESCRIPTION", "2002,Maize Meal 5kg" }, File.ReadAllLines(program.Dropbox("Imports", "Empty.csv")));
                // The closing ';' ends the export, not the process.
                Assert.Contains("Exiting Main", output);
            }
        }

        [Fact]
        public void ARefusedSqlQueryIsReportedLeavesItsFileAndTheNextQueryStillRuns()
        {
            using (var program = new ProgramRun("IQRetail"))
            {
                // Existing content that must survive the failed query untouched.
                File.WriteAllText(program.Dropbox("Imports", "Bad.csv"), "CODE\n1001\n");
                File.WriteAllText(Path.Combine(program.Home, "Config", "SQLQueries.txt"),
                    "SELECT CODE FROM NOSUCH;Bad.csv;\nSELECT DESCRIPTION FROM STOCK WHERE CODE = '1002';One.csv");
                var output = program.Run("/sqlexports");

                Assert.Contains("no such table: NOSUCH", output);
                Assert.Equal("CODE\n1001\n", File.ReadAllText(program.Dropbox("Imports", "Bad.csv")));
                Assert.Equal(new[] { "DESCRIPTION", "Instant Coffee 200g" }, File.ReadAllLines(program.Dropbox("Imports", "One.csv")));
            }
        }

        [Fact]
        public void TestSetupChecksCommsUsersMapsAndTheDropboxFolder()
        {
            using (var program = new ProgramRun("IQRetail"))
            {
                var output = program.Run("/testsetup");

                // Each probe the setup runs leaves its own marker line in the output.
                Assert.Contains("PChar result: test", output);
                Assert.Contains("   2 Ben Naidoo", output);
                // Map entries print with padded columns, so the exact spacing is part of what is
                // asserted.
                Assert.Contains("   5 Sell_Prices                    Price", output);
                Assert.Contains("Dropbox/Imports/TestFile.txt", output);
                // The probe file written into Imports must be removed again.
                Assert.False(File.Exists(program.Dropbox("Imports", "TestFile.txt")));
            }
        }

        [Fact]
        public void AWrongCompanyNumberIsReportedAndNothingIsWritten()
        {
            using (var program = new ProgramRun("IQRetail", new Dictionary<string, string> { { "CompanyNumber", "999" } }))
            {
                // Company 999 is refused. The error code and the message appear in the output, and
                // no workbook is written.
                var output = program.Run("/customers");

                Assert.Contains("Code: 1", output);
                Assert.Contains("Invalid company number", output);
                Assert.False(File.Exists(program.Dropbox("Imports", "Customers.xlsx")));
            }
        }
    }
}
