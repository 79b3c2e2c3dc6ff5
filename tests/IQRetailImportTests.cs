/*
 * Runs the built program against sample and hand-written order and quote files and checks where it
 * files each one and what it submits to the back end. Each test opens a ProgramRun with its
 * settings, drops files into the Exports dropbox with Drop or File.WriteAllText, calls Run with
 * the command switches, and then inspects the success and failure folders. Submitted reads back
 * the numbered XML documents from the back end's data folder. Items pulls one child value per Item
 * from those documents.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace IQRetail.Tests
{
    /// <summary>
    /// The IQRetail order and quote imports, run through the exe on the README's sample files.
    /// </summary>
    public class IQRetailImportTests
    {
        /// <summary>
        /// Sample input files are copied from here, so each test starts from the same file
        /// contents.
        /// </summary>
        static readonly string Samples = Path.Combine(ProgramRun.Root, "samples", "IQRetail");

        /// <summary>
        /// Copies a sample into Exports under its own file name, or under name when one is given,
        /// so one sample can be dropped more than once.
        /// </summary>
        static void Drop(ProgramRun program, string sample, string name = null)
        {
            File.Copy(Path.Combine(Samples, sample), program.Dropbox("Exports", name ?? sample));
        }

        /// <summary>
        /// The documents the stand-in stored, oldest first.
        /// </summary>
        static List<XElement> Submitted(ProgramRun program, string request)
        {
            // Documents from the back end land here as request-1.xml, request-2.xml and so on,
            // numbered in the order they were stored.
            var folder = Path.Combine(program.Data, "IQEntAPI", "001", "Submitted");
            // Probes numbers 1 to 100 and stops at the first missing file, so a gap ends the list
            // and a run that submitted nothing gives an empty list.
            return Enumerable.Range(1, 100).Select(n => Path.Combine(folder, request + "-" + n + ".xml")).TakeWhile(File.Exists).Select(XElement.Load).ToList();
        }

        static string[] Items(XElement document, string element)
        {
            // Returns one entry per Item in document order. An Item without that child gives null
            // in its slot rather than being skipped.
            return document.Descendants("Item").Select(i => (string)i.Element(element)).ToArray();
        }

        [Fact]
        public void AnXmlOrderIsSubmittedAsItIsAndFiledAsSuccessful()
        {
            // With UseXMLforOrders set to true, the exported XML is expected to go to the back end
            // with its own debtor and stock codes.
            using (var program = new ProgramRun("IQRetail", new Dictionary<string, string> { { "UseXMLforOrders", "true" } }))
            {
                Drop(program, "Exported order HB1001.xml");
                program.Run("/orders");

                Assert.True(File.Exists(program.Dropbox("Exports", "SuccessfulOrderImports", "Exported order HB1001.xml")));
                Assert.True(File.Exists(program.Dropbox("Exports", "SuccessfulOrderImports", "Exported order HB1001.xmlResults.txt")));
                // InProgress must be empty afterwards, so the file was moved out of it once the
                // import finished.
                Assert.Empty(Directory.GetFiles(program.Dropbox("Exports", "InProgress")));
                // Single means exactly one sales order document was stored for one dropped file.
                var order = Submitted(program, "IQ_API_Submit_Document_Sales_Order").Single();
                Assert.Equal("SPAR03", (string)order.Descendants("Debtor_Account").Single());
                Assert.Equal(new[] { "1002", "2002" }, Items(order, "Stock_Code"));
            }
        }

        [Fact]
        public void AnExcelOrderIsBuiltIntoADocumentWithTheComputedTotals()
        {
            // With UseXMLforOrders set to false, the workbook is read and a document is built from
            // it.
            using (var program = new ProgramRun("IQRetail", new Dictionary<string, string> { { "UseXMLforOrders", "false" } }))
            {
                Drop(program, "Exported order HB1002.xlsx");
                program.Run("/orders");

                Assert.True(File.Exists(program.Dropbox("Exports", "SuccessfulOrderImports", "Exported order HB1002.xlsx")));
                // The stored order wraps a single Document element. Its header fields are read
                // directly, but the items are read from its parent.
                var document = Submitted(program, "IQ_API_Submit_Document_Sales_Order").Single().Descendants("Document").Single();
                Assert.Equal("CASH01", (string)document.Element("Debtor_Account"));
                Assert.Equal("HB1002", (string)document.Element("Order_Number"));
                Assert.Equal("1", (string)document.Element("Sales_Representative_Number"));
                Assert.Equal("1", (string)document.Element("Warehouse"));
                Assert.Equal("Back door, 12 Main Road, Greenpoint", (string)document.Element("Delivery_Address_Information"));
                Assert.Equal("2026-12-10", (string)document.Descendants("Order_Date").Single());
                // (2 x 45.50 + 3 x 38.00 + 1 x 64.25) less the 5% discount
                Assert.Equal(255.7875, (double)document.Element("Document_Total"));
                var order = document.Parent;
                Assert.Equal(new[] { "1001", "2001", "2002" }, Items(order, "Stock_Code"));
                Assert.Equal(new[] { "2", "3", "1" }, Items(order, "Quantity"));
                // The line totals are quantity times price before the discount: 2 x 45.50 = 91, 3
                // x 38.00 = 114, 1 x 64.25 = 64.25. These add up to 269.25, and 5% off that gives
                // the 255.7875 checked above.
                Assert.Equal(new[] { "91", "114", "64.25" }, Items(order, "Line_Total_Exclusive"));
            }
        }

        [Fact]
        public void AnOrderForACustomerTheBackEndRejectsOrMalformedIsFiledAsFailedWithItsError()
        {
            using (var program = new ProgramRun("IQRetail", new Dictionary<string, string> { { "UseXMLforOrders", "true" } }))
            {
                // Same sample with the debtor code swapped for one the back end does not know, so
                // it reaches the back end and is refused there.
                File.WriteAllText(program.Dropbox("Exports", "Exported order HB9999.xml"),
                    File.ReadAllText(Path.Combine(Samples, "Exported order HB1001.xml")).Replace("SPAR03", "NOBODY"));
                // An unclosed root element, so this file fails to parse before anything is sent.
                File.WriteAllText(program.Dropbox("Exports", "Exported order HB9998.xml"), "<Sales_Order>");
                program.Run("/orders", "/cmd");

                Assert.True(File.Exists(program.Dropbox("Exports", "FailedOrderImports", "Exported order HB9999.xml")));
                // The error file is named after the order with Error.txt appended, and it carries
                // the back end's message.
                var error = File.ReadAllText(program.Dropbox("Exports", "FailedOrderImports", "Exported order HB9999.xmlError.txt"));
                Assert.Contains("Debtor account not found: NOBODY", error);
                Assert.True(File.Exists(program.Dropbox("Exports", "FailedOrderImports", "Exported order HB9998.xmlError.txt")));
                Assert.Empty(Directory.GetFiles(program.Dropbox("Exports", "InProgress")));
                // Neither failing order may leave a stored document behind.
                Assert.Empty(Submitted(program, "IQ_API_Submit_Document_Sales_Order"));
            }
        }

        [Fact]
        public void AQuoteIsSubmittedAndFiledAsSuccessful()
        {
            using (var program = new ProgramRun("IQRetail", new Dictionary<string, string> { { "UseXMLforOrders", "false" } }))
            {
                Drop(program, "Exported quote HB2001.xlsx");
                program.Run("/quotes");

                Assert.True(File.Exists(program.Dropbox("Exports", "SuccessfulQuoteImports", "Exported quote HB2001.xlsx")));
                var quote = Submitted(program, "IQ_API_Submit_Document_Quote").Single();
                Assert.Equal("TRADE02", (string)quote.Descendants("Debtor_Account").Single());
                Assert.Equal(new[] { "1002", "2001" }, Items(quote, "Stock_Code"));
                // Compared to six decimal places, so tiny floating-point differences in the total
                // do not fail the test.
                Assert.Equal(1629.9, (double)quote.Descendants("Document_Total").Single(), 6);

                // Changes the setting on the same program, so the next run reads the quote as XML.
                // The unclosed root then sends it to FailedQuoteImports.
                program.Set("UseXMLforOrders", "true");
                File.WriteAllText(program.Dropbox("Exports", "Exported quote HB2009.xml"), "<Sales_Quote>");
                program.Run("/quotes");
                Assert.True(File.Exists(program.Dropbox("Exports", "FailedQuoteImports", "Exported quote HB2009.xmlError.txt")));
            }
        }

        [Fact]
        public void AllRunsTheExportsThenTheOrderImport()
        {
            using (var program = new ProgramRun("IQRetail", new Dictionary<string, string> { { "UseXMLforOrders", "true" } }))
            {
                Drop(program, "Exported order HB1001.xml");
                var output = program.Run("/all");

                // IndexOf gives -1 for any message that is missing. Requiring the first to be at
                // least 0 and each later one to be greater proves all three appear, in this order.
                var steps = new[] { "Requesting Customer Data", "Requesting Product", "Requesting Customer Rep Data" }.Select(s => output.IndexOf(s)).ToArray();
                // The whole output is the failure message, so a failing run shows what the program
                // printed.
                Assert.True(steps[0] >= 0 && steps[0] < steps[1] && steps[1] < steps[2], output);
                foreach (var file in new[] { "Customers.xlsx", "Products.xlsx", "StockLevels.xlsx" })
                {
                    Assert.True(File.Exists(program.Dropbox("Imports", file)), file);
                }
                Assert.True(File.Exists(program.Dropbox("Exports", "SuccessfulOrderImports", "Exported order HB1001.xml")));
            }
        }
    }
}
