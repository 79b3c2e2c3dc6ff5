/*
 * Runs scheduled transfers between the IQ Retail API and folders under
 * ServiceConfiguration.DropboxFolder, reaching the API through a lazily created IQAPI client.
 * Exports request an XML result and keep the chosen elements under
 * IQ_API_Result/IQ_API_Result_Data/IQ_Root_XML. They write those elements as an .xlsx workbook or
 * as image files, using column mappings and user and warehouse tables read from a Config folder
 * beside the assembly. Imports stage "Exported order*" and "Exported quote*" files into an
 * InProgress folder, submit each one as XML or as Excel rows, and then file it under a success or
 * failure folder. GetSchedules builds one Schedule per entry of the cached Operations dictionary,
 * and each Schedule works out its next run from the configured times for its operation name.
 * DoAction matches the fired key by reference and runs the matching work inside DoSafeAction,
 * which logs exceptions and swallows them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

using LorraRex.Core.BasicTable;
using LorraRex.Core.Logging;
using LorraRex.Core.Operations;
using LorraRex.Core.OpenXML.BasicTable;
using LorraRex.Core.Schedule;
using LorraRex.Core.Support.Extensions;
using LorraRex.Reptile.Integration.IQRetail.ExportTargets.Excel;
using LorraRex.Reptile.Integration.IQRetail.Schedule;

namespace LorraRex.Reptile.Integration.IQRetail.Services.IQRetail
{
    /// <summary>
    /// The operation keys and the API client are cached per instance. The user and warehouse tables
    /// are static properties that read their config files from disk again on every access.
    /// </summary>
    [ScheduledAction]
    internal class IQRetailScheduledAction : IScheduledAction
    {
        /// <summary>
        /// Stays null until Operations is first read and keeps the same key instances from then on.
        /// DoAction, GetDescription and the Schedule constructor all match keys by reference, so
        /// replacing these instances would leave existing Schedules matching nothing.
        /// </summary>
        private Dictionary<string, IScheduleKey> _Operations;
        /// <summary>
        /// The same tag labels the schedule logger created below and every error that DoSafeAction
        /// writes.
        /// </summary>
        private const string LogTag = "Honeybee IQRetail integrator";
        /// <summary>
        /// Backing field for IQApi, which creates the client on first use. Every export and import
        /// on this instance then shares that one client.
        /// </summary>
        private IQAPI iqapi;

        /// <summary>
        /// A console diagnostic with no DoSafeAction wrapper, so the first failure stops it with an
        /// exception. Failures include an API call, a missing Users.txt, Customers.txt or
        /// Products.txt, or an unwritable export folder. It calls the two API test entry points,
        /// prints the user table and the parsed column mappings for customers and products, then
        /// writes and deletes a probe file in the export folder.
        /// </summary>
        public void TestSetup()
        {
            Console.WriteLine("Comms and login");
            Console.WriteLine("---------------");
            IQApi.TestInt(5);
            Console.WriteLine("PChar result: " + IQApi.TestPChar("test"));

            // Reused for both mapping files; each assignment replaces the previous table before
            // its columns are printed.
            ExportRow iqTable;
            // HoneybeeUsers re-reads Users.txt on every access, so it is read once here and the
            // same table is passed to both ExportRow constructors.
            var users = HoneybeeUsers;
            Console.WriteLine();
            Console.WriteLine("Users");
            Console.WriteLine("-----");
            foreach (KeyValuePair<int, string> entry in users)
            {
                // The format "{0,4}" right-aligns the id in four characters, so id 7 prints as "
                // 7" followed by a space and the user name.
                Console.WriteLine(string.Format("{0,4} {1}", entry.Key, entry.Value));
            }
            Console.WriteLine();

            Console.WriteLine("Customers");
            Console.WriteLine("---------");
            using (var reader = File.OpenText(GetConfigurationFilePath("Customers")))
            {
                iqTable = new ExportRow(reader, users);
            }

            foreach (ExportRow.ColumnInfo col in iqTable.Columns)
            {
                // Column position is right-aligned in four characters and the IQ Retail attribute
                // is left-aligned and padded to 30, so the third column lines up for attribute
                // names up to 30 characters.
                Console.WriteLine(string.Format("{0,4} {1,-30} {2}", col.Position, col.IQRetailAttribute, col.Name));
            }
            Console.WriteLine();

            Console.WriteLine("Products");
            Console.WriteLine("--------");
            using (var reader = File.OpenText(GetConfigurationFilePath("Products")))
            {
                iqTable = new ExportRow(reader, users);
            }

            foreach (ExportRow.ColumnInfo col in iqTable.Columns)
            {
                Console.WriteLine(string.Format("{0,4} {1,-30} {2}", col.Position, col.IQRetailAttribute, col.Name));
            }
            Console.WriteLine();

            Console.WriteLine("Dropbox");
            Console.WriteLine("--------");
            // ExportsRoot resolves to the "Imports" subfolder of DropboxFolder, so the probe
            // checks the same folder that Export and ExportPictures write into.
            var testFilepath = IQRetailScheduledAction.DropboxPath.ExportsRoot.GetFilePath("TestFile.txt");
            Console.WriteLine(testFilepath);
            // If the write throws, no file exists and the delete is never reached; if it succeeds,
            // the delete removes the probe so nothing is left behind.
            File.WriteAllText(testFilepath, "Test data");
            File.Delete(testFilepath);
        }

        /// <summary>
        /// Keeps the "Debtor" elements of the debtor response, maps them with Config\Customers.txt
        /// and writes Customers.xlsx, replacing any earlier copy.
        /// </summary>
        public void ExportIQRetailDebtors(DateTime exportTime)
        {
            Export(IQApi.RequestDebtor(), "Debtor", "Customers", "Customers", exportTime);
        }

        public void ExportIQRetailStock(DateTime exportTime)
        {
            // Stock output goes to Products.xlsx; ExportIQRetailStockDetailsByCode writes the same
            // file name, so whichever of the two runs last leaves its workbook there.
            Export(IQApi.RequestStock(), "Stock", "Products", "Products", exportTime);
        }

        public void ExportIQRetailDealsByGroupDepartment(DateTime exportTime)
        {
            // The deal exports that use RequestDeals differ only in which child element name of
            // IQ_Root_XML they keep and which mapping and output file they use. Each call makes
            // its own request, so running all four fetches the deals four times.
            Export(IQApi.RequestDeals(), "Stock_Contract_Price_Group_Department", "DealsByGroupDepartment",
                   "DealsByGroupDepartment", exportTime);
        }

        public void ExportIQRetailDealsByGroupProduct(DateTime exportTime)
        {
            Export(IQApi.RequestDeals(), "Stock_Contract_Price_Group_Product", "DealsByGroupProduct",
                   "DealsByGroupProduct", exportTime);
        }

        public void ExportIQRetailDealsItemized(DateTime exportTime)
        {
            // Itemized deals come from their own request rather than RequestDeals; the rest of the
            // path through Export is the same.
            Export(IQApi.RequestDealsItemized(), "Stock_Contract_Price_Itemized", "DealsItemized",
                   "DealsItemized", exportTime);
        }

        public void ExportIQRetailDealsByDebtorProduct(DateTime exportTime)
        {
            Export(IQApi.RequestDeals(), "Stock_Contract_Price_Debtor_Product", "DealsByDebtorProduct",
                   "DealsByDebtorProduct", exportTime);
        }

        public void ExportIQRetailDealsByDebtorDepartment(DateTime exportTime)
        {
            Export(IQApi.RequestDeals(), "Stock_Contract_Price_Debtor_Department", "DealsByDebtorDepartment",
                   "DealsByDebtorDepartment", exportTime);
        }

        /// <summary>
        /// The queries file is read as a flat list of entries taken in pairs. Each even-indexed
        /// entry and the entry after it, both trimmed, become the two arguments of one
        /// RequestGenericSQL call. For example, "A;B;C;D;" gives entries A, B, C, D and an empty
        /// one. That makes the calls (A, B) and (C, D), and then the empty fifth entry ends the
        /// loop.
        /// </summary>
        public void ExportIQRetailSQLQuery(DateTime exportTime)
        {
            // The split is on every ';' with no regard for quoting, so a ';' inside a query's text
            // also cuts it into two entries and shifts the pairing of all later entries.
            string[] Queries = System.IO.File.ReadAllText(ServiceConfiguration.SQLQueriesFile)
                .Split(new Char[] { ';' });
            for (int i = 0; i < Queries.Length; i++)
            {
                // An empty or whitespace-only entry ends this export, not the process. A trailing
                // ';' in the file produces such an entry.
                if (Queries[i].ToString().Trim() == "")
                {
                    // Only this export stops; the return leaves the method and control goes back
                    // to the caller.
                    Console.WriteLine("Exiting program now. No more SQL commands found to execute.");
                    return;
                }

                // Odd entries are skipped here because each one was already sent as the partner of
                // the entry before it. The empty check above still runs on them, so "A;;C;D" sends
                // (A, "") and then stops before C.
                if (i % 2 == 0)
                {
                    IQApi.RequestGenericSQL(Queries[i].ToString().Trim(), Queries[i + 1].ToString().Trim());
                }
                
            }

        }

        public void ExportIQRetailSalesOrder(DateTime exportTime)
        {
            // ElementTransform first splits each sales order so that every child of its Items
            // element becomes a separate Sales_Order element carrying the order's Document
            // element. Sales.xlsx therefore gets one row per line item rather than one per order.
            Export(ElementTransform(IQApi.RequestSalesOrder(), "Sales_Order", "Items", "Document"), "Sales_Order",
                   "Sales", "Sales", exportTime);
        }

        public void ExportIQRetailSalesInvoices(DateTime exportTime)
        {
            // Invoices are flattened the same way, one Invoice element per Items child with the
            // Document element repeated, and then written to Invoices.xlsx.
            Export(ElementTransform(IQApi.RequestSalesInvoices(), "Invoice", "Items", "Document"), "Invoice",
                   "Invoices", "Invoices", exportTime);
        }

        public void ExportIQRetailStockPictures(DateTime exportTime)
        {
            // Each Stock element's Picture child is handed to ImageWriter together with its
            // Picture_Name and Stock_Code children. The images go into the export folder itself,
            // not into a workbook.
            ExportPictures(IQApi.RequestStockPictures(), "Stock", "Picture", "Picture_Name", "Stock_Code",
                           "ProductPictures", exportTime);
        }

        public void ExportIQRetailStockPicturesByCode(DateTime exportTime)
        {
            // A list of N stock codes leads to N+1 API calls: one for the codes, then one picture
            // request per code, each written into the same export folder.
            var stockCodeList = ExtractList(IQApi.RequestStockCodes(), "Stock", "Stock_Code");

            foreach (var stockCode in stockCodeList)
            {
                Trace.WriteLine("Getting Picture for product: " + stockCode);
                ExportPictures(IQApi.RequestStockPicturesByCode(stockCode), "Stock", "Picture", "Picture_Name",
                               "Stock_Code", "ProductPictures", exportTime);
            }
        }

        /// <summary>
        /// Builds one combined response out of per-code detail requests and then exports it once.
        /// The result can go through the same Export path as a single RequestStock result.
        /// </summary>
        public void ExportIQRetailStockDetailsByCode(DateTime exportTime)
        {
            var stockCodeList = ExtractList(IQApi.RequestStockCodes(), "Stock", "Stock_Code");
            // An empty skeleton with the same three nested elements that Export and AddToNewXDoc
            // navigate; a different shape would make their Element chains return null and throw.
            var NewXDoc = new XDocument(
                new XElement("IQ_API_Result",
                             new XElement("IQ_API_Result_Data",
                                          new XElement("IQ_Root_XML"))));

            foreach (var stockCode in stockCodeList)
            {
                Trace.WriteLine("Getting details for product: " + stockCode);
                // AddToNewXDoc changes and returns the same document it was given, so the
                // reassignment keeps pointing at the one accumulator.
                NewXDoc = AddToNewXDoc(IQApi.RequestStockDetailsByCode(stockCode), "Stock", NewXDoc);
            }
            Export(NewXDoc, "Stock", "Products", "Products", exportTime);
        }

        /// <summary>
        /// Copies the named elements from one response into the IQ_Root_XML of the accumulator and
        /// returns the accumulator. A response with no matching elements adds nothing. A response
        /// missing any of the three wrapper elements makes the Element chain return null and
        /// throws.
        /// </summary>
        private XDocument AddToNewXDoc(XDocument iqEntities, string iqRootAttribute, XDocument NewXDoc)
        {


            // A lazy query over the source document; the elements are only enumerated when Add
            // consumes the sequence below.
            var lookup = iqEntities.Element("IQ_API_Result")
                .Element("IQ_API_Result_Data")
                .Element("IQ_Root_XML")
                .Elements(iqRootAttribute);

            // These elements already have a parent in the source document, so LINQ to XML adds
            // copies and leaves the source unchanged.
            NewXDoc
                .Element("IQ_API_Result")
                .Element("IQ_API_Result_Data")
                .Element("IQ_Root_XML").Add(lookup);


            return NewXDoc;
        }


        /// <summary>
        /// Both modes first move every matching file from ImportsRoot into InProgress, then fetch
        /// customer sales codes and delivery addresses once, then process each staged file. Every
        /// staged file ends up in SuccessfulOrderImports or FailedOrderImports, except where an
        /// exception escapes the loop.
        /// </summary>
        public void ImportIQRetailOrders(DateTime importTime)
        {
            if (ServiceConfiguration.UseXMLforOrders)
            {
                // The pattern matches any file whose name starts with "Exported order", whatever
                // its extension.
                const string fileFilter = @"Exported order*";

                //NOTE: Where Dropbox service is in use, the following directory will be local to said service.
                var directory = IQRetailScheduledAction.DropboxPath.ImportsRoot.FolderPath;
                // InProgress sits inside the scanned folder; the scan is top-level only, so files
                // already moved there are not picked up again. Files left in InProgress by an
                // earlier run are not in this run's list either.
                var inProgressDirectory = Path.Combine(directory, "InProgress");
                // GetFiles takes a snapshot, so files that arrive after this call wait for the
                // next scheduled run.
                var exportedOrderFiles = Directory.GetFiles(directory, fileFilter, SearchOption.TopDirectoryOnly);

                var inprogressFiles = new List<string>();

                foreach (var exportedOrderFile in exportedOrderFiles)
                {
                    var fileInfo = new FileInfo(exportedOrderFile);

                    // The folder is created only when at least one file matches, and the check
                    // repeats per file at the cost of one existence test each.
                    if (!Directory.Exists(inProgressDirectory))
                    {
                        Directory.CreateDirectory(inProgressDirectory);
                    }

                    // File.Move does not overwrite. A file of the same name already in InProgress
                    // throws here and ends the whole import before any file is submitted;
                    // DoSafeAction then logs the error.
                    string tempFile = Path.Combine(inProgressDirectory, fileInfo.Name);

                    //place file in progress directory and add to list of inprogress files
                    File.Move(fileInfo.FullName, tempFile);

                    inprogressFiles.Add(tempFile);
                }

                // Both lookups are fetched once per run, before the loop and even when no files
                // were staged.
                var customerSalesCodes = IQApi.GetCustomerSalesCodes();

                var customerDeliveryAddcodes = IQApi.GetCustomerDeliveryAddress();
                foreach (var inprogressFile in inprogressFiles)
                {
                    // Reset for each file so one failure does not mark the following files as
                    // failed.
                    bool success = true;
                    Exception importException = null;

                    var fileInfo = new FileInfo(inprogressFile);

                    //Load the xml
                    string orderFile;
                    string orderReturn = "";


                    // Each file is read and submitted in its own try. A failing order, malformed
                    // XML included, is filed as failed and does not stop the rest of the batch.
                    try
                    {
                        // With DTDs prohibited, a file that contains a DTD throws XmlException;
                        // the null resolver means no external resource is fetched. Both cases are
                        // caught below and the file is filed as failed.
                        using (var xmlReader = XmlReader.Create(inprogressFile, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                        {
                            // The loaded element is turned back into text, so the XML declaration
                            // is dropped and the markup is reformatted before submission.
                            orderFile = XElement.Load(xmlReader).ToString();
                        }
                        IQApi.SubmitSalesOrderXML(orderFile);
                    }
                    catch (Exception ex)
                    {
                        success = false;
                        Trace.WriteLine("An exception was thrown.");
                        importException = ex;
                    }

                    if (!success)
                    {
                        // Failed files keep their name and get a companion "<name>Error.txt"
                        // holding the exception text. For example, "Exported order 12.xml" gets
                        // "Exported order 12.xmlError.txt".
                        var destination = Path.Combine(directory, "FailedOrderImports");
                        if (!Directory.Exists(destination))
                        {
                            Directory.CreateDirectory(destination);
                        }
                        // Because File.Move will not overwrite, a file of the same name from an
                        // earlier failure is handled in the else branch by deleting it and its
                        // error file first.
                        if (!File.Exists(Path.Combine(destination, fileInfo.Name)))
                        {
                            File.Move(fileInfo.FullName, Path.Combine(destination, fileInfo.Name));
                            File.WriteAllText(Path.Combine(destination, fileInfo.Name + "Error.txt"), importException.ToString());
                            Trace.WriteLine(importException);
                        }
                        else
                        {
                            // File.Delete does nothing when the file is absent, so a missing
                            // companion error file does not stop the replacement.
                            File.Delete(Path.Combine(destination, fileInfo.Name));
                            File.Delete(Path.Combine(destination, fileInfo.Name + "Error.txt"));
                            File.Move(fileInfo.FullName, Path.Combine(destination, fileInfo.Name));
                            File.WriteAllText(Path.Combine(destination, fileInfo.Name + "Error.txt"), importException.ToString());
                            Trace.WriteLine(importException);
                        }
                    }
                    else
                    {
                        // Successful XML imports follow the same replace-then-move pattern, with a
                        // "<name>Results.txt" companion instead of an error file.
                        var destination = Path.Combine(directory, "SuccessfulOrderImports");
                        if (!Directory.Exists(destination))
                        {
                            Directory.CreateDirectory(destination);
                        }
                        if (!File.Exists(Path.Combine(destination, fileInfo.Name)))
                        {
                            File.Move(fileInfo.FullName, Path.Combine(destination, fileInfo.Name));
                            File.WriteAllText(Path.Combine(destination, fileInfo.Name + "Results.txt"), orderReturn);
                            Trace.WriteLine(orderReturn);
                        }
                        else
                        {
                            File.Delete(Path.Combine(destination, fileInfo.Name));
                            File.Delete(Path.Combine(destination, fileInfo.Name + "Results.txt"));
                            File.Move(fileInfo.FullName, Path.Combine(destination, fileInfo.Name));
                            File.WriteAllText(Path.Combine(destination, fileInfo.Name + "Results.txt"), orderReturn);
                            Trace.WriteLine(orderReturn);
                        }
                        
                    }





                }


                

            }    
            else
            {

            // The Excel mode stages files exactly as the XML mode does; only the way each file is
            // read and submitted differs.
            var fileFilter = @"Exported order*";

            //NOTE: Where Dropbox service is in use, the following directory will be local to said service.
            var directory = IQRetailScheduledAction.DropboxPath.ImportsRoot.FolderPath;
            var inProgressDirectory = Path.Combine(directory, "InProgress");
            var exportedOrderFiles = Directory.GetFiles(directory, fileFilter, SearchOption.TopDirectoryOnly);

            var inprogressFiles = new List<string>();

            foreach (var exportedOrderFile in exportedOrderFiles)
            {
                var fileInfo = new FileInfo(exportedOrderFile);

                if (!Directory.Exists(inProgressDirectory))
                {
                    Directory.CreateDirectory(inProgressDirectory);
                }

                string tempFile = Path.Combine(inProgressDirectory, fileInfo.Name);

                //place file in progress directory and add to list of inprogress files
                File.Move(fileInfo.FullName, tempFile);

                inprogressFiles.Add(tempFile);
            }

            // Unlike the XML mode, these lookups are passed to every SubmitSalesOrder call below.
            var CustomerSalesCodes = IQApi.GetCustomerSalesCodes();

            var customerDeliveryAddcodes = IQApi.GetCustomerDeliveryAddress();

            foreach (var inprogressFile in inprogressFiles)
            {
                bool success = true;

                Exception importException = null;

                var fileInfo = new FileInfo(inprogressFile);

                // The move to a result folder happens after both using blocks end, so the stream
                // and reader are closed before the file is moved. Only the submission is inside
                // the try. An error opening the workbook leaves the loop, keeps this file in
                // InProgress and skips the files after it.
                using (var exportedOrder = File.OpenRead(fileInfo.FullName))
                using (var iqTable = new ExcelBasicTableReader(exportedOrder))
                {

                    // Rows are read from the sheet named "Orders", and the first row is taken as
                    // column headers rather than as an order row.
                    iqTable.SheetName = "Orders";
                    iqTable.FirstRowContainsHeader = true;

                    try
                    {
                        // HoneybeeUsers and Warehouses are read from Users.txt and Warehouses.txt
                        // again for each file, so edits to those files between files take effect
                        // mid-run.
                        IQApi.SubmitSalesOrder(iqTable.RowValues, HoneybeeUsers, Warehouses, CustomerSalesCodes,
                                               customerDeliveryAddcodes);
                    }
                    catch (Exception ex)
                    {
                        success = false;
                        Trace.WriteLine("An exception was thrown.");
                        importException = ex;
                    }
                }

                    if (!success)
                    {
                        // Failures in Excel mode get the same "<name>Error.txt" companion as in
                        // XML mode, but nothing is written to the trace.
                        var destination = Path.Combine(directory, "FailedOrderImports");
                        if (!Directory.Exists(destination))
                        {
                            Directory.CreateDirectory(destination);
                        }
                        if (!File.Exists(Path.Combine(destination, fileInfo.Name)))
                        {
                            File.Move(fileInfo.FullName, Path.Combine(destination, fileInfo.Name));
                            File.WriteAllText(Path.Combine(destination, fileInfo.Name + "Error.txt"), importException.ToString());
                        }
                        else
                        {
                            File.Delete(Path.Combine(destination, fileInfo.Name));
                            File.Delete(Path.Combine(destination, fileInfo.Name + "Error.txt"));
                            File.Move(fileInfo.FullName, Path.Combine(destination, fileInfo.Name));
                            File.WriteAllText(Path.Combine(destination, fileInfo.Name + "Error.txt"), importException.ToString());
                        }
                    }
                    else
                    {

                        var destination = Path.Combine(directory, "SuccessfulOrderImports");
                        if (!Directory.Exists(destination))
                        {
                            Directory.CreateDirectory(destination);
                        }
                        // Successful Excel imports get no companion file; a same-named earlier
                        // import is deleted so that the move can take its place.
                        string importPath = Path.Combine(destination, fileInfo.Name);
                        if (!File.Exists(importPath))
                        {
                            File.Move(fileInfo.FullName, Path.Combine(destination, fileInfo.Name));
                        }
                            
                        else
                        {
                            File.Delete(importPath);
                            File.Move(fileInfo.FullName, Path.Combine(destination, fileInfo.Name));
                        }
                            
                    }
            }
            }
        }

        /// <summary>
        /// Follows the order import step for step, but matches "Exported quote*" files, uses the
        /// quote submit calls and files results under the quote folders. Quotes are staged in the
        /// same InProgress folder as orders. The XML or Excel choice here also comes from
        /// UseXMLforOrders.
        /// </summary>
        public void ImportIQRetailQuotes(DateTime importTime)
        {
            if (ServiceConfiguration.UseXMLforOrders)
            {
                // The pattern matches any file whose name starts with "Exported quote", whatever
                // its extension.
                const string fileFilter = @"Exported quote*";

                //NOTE: Where Dropbox service is in use, the following directory will be local to said service.
                var directory = IQRetailScheduledAction.DropboxPath.ImportsRoot.FolderPath;
                var inProgressDirectory = Path.Combine(directory, "InProgress");
                var exportedOrderFiles = Directory.GetFiles(directory, fileFilter, SearchOption.TopDirectoryOnly);

                var inprogressFiles = new List<string>();

                foreach (var exportedOrderFile in exportedOrderFiles)
                {
                    var fileInfo = new FileInfo(exportedOrderFile);

                    if (!Directory.Exists(inProgressDirectory))
                    {
                        Directory.CreateDirectory(inProgressDirectory);
                    }

                    string tempFile = Path.Combine(inProgressDirectory, fileInfo.Name);

                    //place file in progress directory and add to list of inprogress files
                    File.Move(fileInfo.FullName, tempFile);

                    inprogressFiles.Add(tempFile);
                }

                var customerSalesCodes = IQApi.GetCustomerSalesCodes();

                var customerDeliveryAddcodes = IQApi.GetCustomerDeliveryAddress();
                foreach (var inprogressFile in inprogressFiles)
                {
                    bool success = true;
                    Exception importException = null;

                    var fileInfo = new FileInfo(inprogressFile);

                    //Load the xml
                    string quoteFile;
                    string quoteReturn = "";


                    try
                    {
                        // As for orders, a DTD in the file throws, and the exception marks this
                        // quote as failed without stopping the rest of the batch.
                        using (var xmlReader = XmlReader.Create(inprogressFile, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                        {
                            quoteFile = XElement.Load(xmlReader).ToString();
                        }
                        IQApi.SubmitSalesQuoteXML(quoteFile);
                    }
                    catch (Exception ex)
                    {
                        success = false;
                        Trace.WriteLine("An exception was thrown.");
                        importException = ex;
                    }

                    if (!success)
                    {
                        // Failed quotes are filed as "<name>" plus "<name>Error.txt", replacing
                        // any same-named earlier failure.
                        var destination = Path.Combine(directory, "FailedQuoteImports");
                        if (!Directory.Exists(destination))
                        {
                            Directory.CreateDirectory(destination);
                        }
                        if (!File.Exists(Path.Combine(destination, fileInfo.Name)))
                        {
                            File.Move(fileInfo.FullName, Path.Combine(destination, fileInfo.Name));
                            File.WriteAllText(Path.Combine(destination, fileInfo.Name + "Error.txt"), importException.ToString());
                            Trace.WriteLine(importException);
                        }
                        else
                        {
                            File.Delete(Path.Combine(destination, fileInfo.Name));
                            File.Delete(Path.Combine(destination, fileInfo.Name + "Error.txt"));
                            File.Move(fileInfo.FullName, Path.Combine(destination, fileInfo.Name));
                            File.WriteAllText(Path.Combine(destination, fileInfo.Name + "Error.txt"), importException.ToString());
                            Trace.WriteLine(importException);
                        }
                    }
                    else
                    {
                        // Successful XML quotes are filed with a "<name>Results.txt" companion,
                        // replacing any same-named earlier pair.
                        var destination = Path.Combine(directory, "SuccessfulQuoteImports");
                        if (!Directory.Exists(destination))
                        {
                            Directory.CreateDirectory(destination);
                        }
                        if (!File.Exists(Path.Combine(destination, fileInfo.Name)))
                        {
                            File.Move(fileInfo.FullName, Path.Combine(destination, fileInfo.Name));
                            File.WriteAllText(Path.Combine(destination, fileInfo.Name + "Results.txt"), quoteReturn);
                            Trace.WriteLine(quoteReturn);
                        }
                        else
                        {
                            File.Delete(Path.Combine(destination, fileInfo.Name));
                            File.Delete(Path.Combine(destination, fileInfo.Name + "Results.txt"));
                            File.Move(fileInfo.FullName, Path.Combine(destination, fileInfo.Name));
                            File.WriteAllText(Path.Combine(destination, fileInfo.Name + "Results.txt"), quoteReturn);
                            Trace.WriteLine(quoteReturn);
                        }
                        
                    }





                }




            }
            else
            {
            // Staging for the Excel quote mode is the same as in the other three import paths.
            var fileFilter = @"Exported quote*";

            //NOTE: Where Dropbox service is in use, the following directory will be local to said service.
            var directory = IQRetailScheduledAction.DropboxPath.ImportsRoot.FolderPath;
            var inProgressDirectory = Path.Combine(directory, "InProgress");
            var exportedOrderFiles = Directory.GetFiles(directory, fileFilter, SearchOption.TopDirectoryOnly);

            var inprogressFiles = new List<string>();

            foreach (var exportedOrderFile in exportedOrderFiles)
            {
                var fileInfo = new FileInfo(exportedOrderFile);

                if (!Directory.Exists(inProgressDirectory))
                {
                    Directory.CreateDirectory(inProgressDirectory);
                }

                string tempFile = Path.Combine(inProgressDirectory, fileInfo.Name);

                //place file in progress directory and add to list of inprogress files
                File.Move(fileInfo.FullName, tempFile);

                inprogressFiles.Add(tempFile);
            }

            var CustomerSalesCodes = IQApi.GetCustomerSalesCodes();

            var customerDeliveryAddcodes = IQApi.GetCustomerDeliveryAddress();

            foreach (var inprogressFile in inprogressFiles)
            {
                bool success = true;

                Exception importException = null;

                var fileInfo = new FileInfo(inprogressFile);

                // As with orders, the file is closed before it is moved, and only the submission
                // itself is inside the try.
                using (var exportedOrder = File.OpenRead(fileInfo.FullName))
                using (var iqTable = new ExcelBasicTableReader(exportedOrder))
                {

                    // Quote workbooks are read from a sheet named "Quote", with the first row
                    // taken as headers.
                    iqTable.SheetName = "Quote";
                    iqTable.FirstRowContainsHeader = true;

                    try
                    {
                        // Warehouses and HoneybeeUsers are read from their config files again for
                        // each quote file.
                        IQApi.SubmitSalesQuote(iqTable.RowValues, HoneybeeUsers, Warehouses, CustomerSalesCodes,
                                               customerDeliveryAddcodes);
                    }
                    catch (Exception ex)
                    {
                        success = false;
                        Trace.WriteLine("An exception was thrown.");
                        importException = ex;
                    }
                }

                    if (!success)
                    {
                        // Quote failures go to FailedQuoteImports with a "<name>Error.txt"
                        // companion, replacing any same-named earlier pair.
                        var destination = Path.Combine(directory, "FailedQuoteImports");
                        if (!Directory.Exists(destination))
                        {
                            Directory.CreateDirectory(destination);
                        }
                        if (!File.Exists(Path.Combine(destination, fileInfo.Name)))
                        {
                            File.Move(fileInfo.FullName, Path.Combine(destination, fileInfo.Name));
                            File.WriteAllText(Path.Combine(destination, fileInfo.Name + "Error.txt"), importException.ToString());
                        }
                        else
                        {
                            File.Delete(Path.Combine(destination, fileInfo.Name));
                            File.Delete(Path.Combine(destination, fileInfo.Name + "Error.txt"));
                            File.Move(fileInfo.FullName, Path.Combine(destination, fileInfo.Name));
                            File.WriteAllText(Path.Combine(destination, fileInfo.Name + "Error.txt"), importException.ToString());
                        }
                    }
                    else
                    {

                        // Successful Excel quotes are moved with no companion file, replacing a
                        // same-named earlier import.
                        var destination = Path.Combine(directory, "SuccessfulQuoteImports");
                        if (!Directory.Exists(destination))
                        {
                            Directory.CreateDirectory(destination);
                        }
                        string importPath = Path.Combine(destination, fileInfo.Name);
                        if (!File.Exists(importPath))
                        {
                            File.Move(fileInfo.FullName, Path.Combine(destination, fileInfo.Name));
                        }
                            
                        else
                        {
                            File.Delete(importPath);
                            File.Move(fileInfo.FullName, Path.Combine(destination, fileInfo.Name));
                        }
                            
                    }
            }
            }
        }

        /// <summary>
        /// Both branches send the same stock request and always write StockLevels.xlsx.
        /// PopulateAllWarehouses only chooses which mapping file, StockLevelsAllWarehouses.txt or
        /// StockLevelsNullWarehouse.txt, shapes the columns.
        /// </summary>
        public void ExportIQRetailStockLevels(DateTime exportTime)
        {
            if (ServiceConfiguration.PopulateAllWarehouses)
            {
                Export(IQApi.RequestStock(), "Stock", "StockLevelsAllWarehouses", "StockLevels", exportTime);
            }
            else
            {
                Export(IQApi.RequestStock(), "Stock", "StockLevelsNullWarehouse", "StockLevels", exportTime);
            }
        }

        /// <summary>
        /// One Schedule exists per operation key. It carries the operation name so that its run
        /// times can be filtered from ServiceConfiguration.ScheduledTimes.
        /// </summary>
        public class Schedule : ERPSchedule
        {
            public Schedule(IScheduleKey scheduleKey, IQRetailScheduledAction action)
                : base("IQRetail", scheduleKey, action, scheduleLogger)
            {
                // A reverse lookup by reference; == on the interface type compares references.
                // Single throws if the key is not one of this action's cached instances.
                this.Operation = action.Operations.Single(x => x.Value == scheduleKey).Key;
            }

            protected string Operation
            {
                get;
                private set;
            }

            /// <summary>
            /// Returns the earliest next run among the configured times that match this operation.
            /// For example, with now at 07:30 and matching times 06:00 and 18:00, 06:00 today has
            /// passed and becomes 06:00 tomorrow, while 18:00 stays today. The minimum is therefore
            /// 18:00 today. When no time matches, the TimeSpan.MaxValue default turns into
            /// DateTime.MaxValue.
            /// </summary>
            protected override DateTime GetNextActionTimeInternal(DateTime now)
            {
                return ServiceConfiguration
                    .ScheduledTimes
                    .Where(st => st.MatchesFilter(this.Operation))
                    .DefaultIfEmpty(new ScheduledEventTime(TimeSpan.MaxValue, "*"))
                    .Min(o =>
                        {
                            DateTime nextRun = DateTime.MaxValue;
                            // The sentinel is checked before Date.Add because adding
                            // TimeSpan.MaxValue to a date would overflow DateTime and throw.
                            if (o.Time != TimeSpan.MaxValue)
                            {
                                //Get next run date time
                                nextRun = now.Date.Add(o.Time);
                                // Using <= means a time equal to now moves to tomorrow, so a
                                // schedule asked for its next time at the moment it fires does not
                                // get the same instant back.
                                if (nextRun <= now)
                                {
                                    nextRun = nextRun.AddDays(1);
                                }
                            }
                            else
                            {
                                return DateTime.MaxValue;
                            }
                            return nextRun;
                        });
            }
        }

        /// <summary>
        /// All six keys are built from the same base arguments, so only their identity tells them
        /// apart. Both Equals overloads compare references, which is why Operations must keep
        /// handing out the same instances.
        /// </summary>
        private class ScheduleKey : BasicScheduleKey, IOperationContextTokenProvider
        {
            public ScheduleKey()
                : base(typeof(IQRetailScheduledAction), null)
            {
               
            }

            /// <summary>
            /// Every key returns the same constant token, so the token does not identify which
            /// operation is running.
            /// </summary>
            public string Token { get { return "no context"; } }

            public override bool Equals(IScheduleKey other)
            {
                return object.ReferenceEquals(this, other);
            }

            public override bool Equals(object obj)
            {
                return object.ReferenceEquals(this, obj);
            }
        }

        /// <summary>
        /// Static, so every instance and every Schedule shares one logger under the same tag; it is
        /// created when the class is first initialized.
        /// </summary>
        private static IScheduleLogger scheduleLogger = new ScopelessScheduleLogger(LogTag);

        /// <summary>
        /// The dictionary keys are the operation names that Schedule matches against the configured
        /// times. Each value is a distinct key instance created on first access and reused
        /// afterwards.
        /// </summary>
        public Dictionary<string, IScheduleKey> Operations
        {
            get
            {
                if (this._Operations == null)
                {
                    this._Operations = new Dictionary<string, IScheduleKey>
                        {
                            {"customers", new ScheduleKey()},
                            {"exports", new ScheduleKey()},
                            {"products", new ScheduleKey()},
                            {"stocklevels", new ScheduleKey()},
                            {"quotes", new ScheduleKey()},
                            {"orders", new ScheduleKey()}
                        };
                }

                return this._Operations;
            }
        }

        /// <summary>
        /// Yields six schedules, one per Operations entry. Each one's constructor looks its own key
        /// back up in this same dictionary.
        /// </summary>
        public ICollection<ISchedule> GetSchedules()
        {
            return
                Operations
                .Select(op => new Schedule(op.Value, this))
                .ToArray();
        }

        /// <summary>
        /// Runs the full cycle in a fixed order: an optional repair check, the debtor, stock and
        /// stock level exports, and then the order and quote imports. No step is wrapped on its
        /// own, so an exception in any step skips all the steps after it; DoAction's DoSafeAction
        /// catches the exception.
        /// </summary>
        public void ExportIQRetail(DateTime exportTime)
        {
            var didRepair = false;
            if (ServiceConfiguration.RepairService)
            {
                // The match is a substring test against each full file path, not just the file
                // name. EnumerateFiles throws if the Imports folder does not exist, and this
                // happens before any export runs.
                var importsContainFile = Directory.EnumerateFiles(Path.Combine(ServiceConfiguration.DropboxFolder, "Imports")).Any(f => f.Contains(ServiceConfiguration.TestFile));
                //Import File does not exist, need to do repair
                RepairService rs = new RepairService();
                // The second argument is true exactly when no file in Imports matched TestFile.
                didRepair = rs.DoRepairService(ServiceConfiguration.OtherService, !(importsContainFile));
            }
            ExportIQRetailDebtors(exportTime);
            ExportIQRetailStock(exportTime);
            ExportIQRetailStockLevels(exportTime);
            ImportIQRetailOrders(exportTime);
            ImportIQRetailQuotes(exportTime);
        }

        /// <summary>
        /// Key comparison here is by reference, against the cached Operations instances. The result
        /// is always Reschedule, whichever operation ran.
        /// </summary>
        public ScheduleActionResult DoAction(IScheduleKey key, DateTime actionTime)
        {
            bool isDropboxServiceInstalled = ServiceConfiguration.UseDropboxAlternative;
            // These are separate if statements rather than else-if, but the six keys are distinct
            // instances, so at most one branch runs. A key from elsewhere runs nothing and still
            // gets Reschedule.
            if (key == Operations["exports"])
            {
                DoSafeAction(() => ExportIQRetail(actionTime));
            }

            if (key == Operations["customers"])
            {
                DoSafeAction(() => ExportIQRetailDebtors(actionTime));
            }
            if (key == Operations["products"])
            {
                DoSafeAction(() => ExportIQRetailStock(actionTime));
            }
            if (key == Operations["stocklevels"])
            {
                DoSafeAction(() => ExportIQRetailStockLevels(actionTime));
            }
            if (key == Operations["orders"])
            {
                DoSafeAction(() => ImportIQRetailOrders(actionTime));
            }
            if (key == Operations["quotes"])
            {
                DoSafeAction(() => ImportIQRetailQuotes(actionTime));
            }
           
            return ScheduleActionResult.Reschedule;
        }

        /// <summary>
        /// Accepts only the exact key instances held in Operations; any other key, even an
        /// equal-looking one, gets an ArgumentException.
        /// </summary>
        public IScheduleDescription GetDescription(IScheduleKey key)
        {
            if (!Operations.Any(op => op.Value == key))
            {
                throw new ArgumentException("Invalid key instance");
            }

            return new BasicScheduleDescription(key);
        }

        /// <summary>
        /// Runs the action and logs any exception instead of rethrowing it, so one failed run does
        /// not stop later scheduled runs. The specific catches must come before the general one. An
        /// IQAPIException is logged in full, a missing native library gets a fixed message, and
        /// anything else goes through FormatForLog.
        /// </summary>
        private static void DoSafeAction(Action action)
        {
            try
            {
                action();
            }
            catch (IQAPIException ex)
            {
                ScopelessLogger.Log.Error(LogTag, ex.ToString());
            }
            catch (DllNotFoundException)
            {
                ScopelessLogger.Log.Error(LogTag, "IQEntAPI.dll not found.");
            }
            catch (Exception ex)
            {
                ScopelessLogger.Log.Error(LogTag, ex.FormatForLog());
            }
        }

        /// <summary>
        /// Both roots are computed from DropboxFolder once, when the static fields are initialized.
        /// A later change to that setting is not picked up while the process runs.
        /// </summary>
        private class DropboxPath
        {
            /// <summary>
            /// With a DropboxFolder of D:\Box, ExportsRoot is D:\Box\Imports and ImportsRoot is
            /// D:\Box\Exports; every export writes into the first, and every import reads from the
            /// second.
            /// </summary>
            public static readonly DropboxPath ExportsRoot = new DropboxPath("Imports");

            public static readonly DropboxPath ImportsRoot = new DropboxPath("Exports");

            public string FolderPath { get; private set; }

            public DropboxPath(string subFolderPath)
            {
                this.FolderPath = Path.Combine(ServiceConfiguration.DropboxFolder, subFolderPath);
            }

            /// <summary>
            /// Passing an empty name returns the folder path itself; ExportPictures relies on this
            /// to get the export folder.
            /// </summary>
            public string GetFilePath(string fileName)
            {
                return Path.Combine(this.FolderPath, fileName);
            }
        }

        /// <summary>
        /// The client is created on first use and then reused by every call on this instance,
        /// including each DoAction run.
        /// </summary>
        private IQAPI IQApi => iqapi ?? (iqapi = new IQAPI());

        /// <summary>
        /// Flattens nested documents into one element per item. For example, an order with a
        /// Document element and an Items element holding two children becomes two elements named
        /// iqRootAttribute, each holding the Document plus one of the items. Children of
        /// IQ_Root_XML are taken whatever their name, and those without the iterate element are
        /// dropped.
        /// </summary>
        private XDocument ElementTransform(XDocument entities, string iqRootAttribute, string iterateElement,
                                           string noniterateElement)
        {
            var lookup = entities.Element("IQ_API_Result")
                .Element("IQ_API_Result_Data")
                .Element("IQ_Root_XML");
            var NewXDoc = new XDocument(
                new XElement("IQ_API_Result",
                             new XElement("IQ_API_Result_Data",
                                          new XElement("IQ_Root_XML"))));
            var hits = from hitelement in lookup.Elements()
                       select hitelement;

            foreach (var hit in hits)
            {
                var iterateItemsElement = hit.Element(iterateElement);
                var noniterateItemsElement = hit.Element(noniterateElement);
                if (hit.Element(iterateElement) != null)
                {
                    foreach (var item in iterateItemsElement.Elements())
                    {
                        var root = new XElement(iqRootAttribute);
                        // The non-iterated element already has a parent, so each Add stores a
                        // fresh copy and every output row gets its own. If it is missing, Add
                        // receives null and adds nothing.
                        root.Add(noniterateItemsElement);
                        root.Add(item);
                        NewXDoc
                            .Element("IQ_API_Result")
                            .Element("IQ_API_Result_Data")
                            .Element("IQ_Root_XML")
                            .Add(root);
                    }
                }
            }

            return NewXDoc;
        }

        /// <summary>
        /// Creates "&lt;exportFileName&gt;.xlsx" in the export folder, replacing any earlier file,
        /// and passes the selected elements to ExcelFileWriter. The user table and the Config
        /// mapping file named by mappingFileName go with them.
        /// </summary>
        private static void Export(XDocument iqEntities, string iqRootAttribute, string mappingFileName,
                                   string exportFileName, DateTime exportTime)
        {
            Console.Write("Received Data. Converting to Excel");
            // A lazy selection; if the response lacks any of the three wrapper elements, the
            // Element chain returns null and this line throws before any file is created.
            var lookup = iqEntities.Element("IQ_API_Result")
                .Element("IQ_API_Result_Data")
                .Element("IQ_Root_XML")
                .Elements(iqRootAttribute);

            var finalFileName = exportFileName + ".xlsx";

            // File.Create truncates an existing workbook, so each run fully replaces the previous
            // export of the same name.
            using (var fileStream = File.Create(IQRetailScheduledAction.DropboxPath.ExportsRoot.GetFilePath(finalFileName)))
            {
                var writer = new ExcelFileWriter();

                writer.Export(fileStream, lookup, HoneybeeUsers, mappingFileName, GetConfigurationFilePath(mappingFileName));
            }
        }

        /// <summary>
        /// Selects the named elements and hands them to ImageWriter, with the names of the child
        /// elements that hold the image data, its index and the stock code. The files go into the
        /// export folder itself.
        /// </summary>
        private static void ExportPictures(XDocument iqEntities, string iqRootAttribute, string imageElementName,
                                           string imageIndexElementName, string codeElementName, string exportFileName,
                                           DateTime exportTime)
        {
            Console.Write("Received Data. Converting to Images");

            var lookup = iqEntities.Element("IQ_API_Result")
                .Element("IQ_API_Result_Data")
                .Element("IQ_Root_XML")
                .Elements(iqRootAttribute);

            string dataExportLocation = IQRetailScheduledAction.DropboxPath.ExportsRoot.GetFilePath("");
            var writer = new ImageWriter();

            writer.ExportImages(lookup, dataExportLocation, imageElementName, imageIndexElementName, codeElementName);
        }

        /// <summary>
        /// Returns the text of one named child from each matched element, in document order. A
        /// matched element without that child makes Element return null, and the Value read then
        /// throws.
        /// </summary>
        private static List<string> ExtractList(XDocument iqEntities, string iqRootAttribute, string listitemname)
        {
            Console.Write("Received Data. Extracting List");
            var lookup = iqEntities.Element("IQ_API_Result")
                .Element("IQ_API_Result_Data")
                .Element("IQ_Root_XML")
                .Elements(iqRootAttribute);

            List<string> listvalues = new List<string>();

            foreach (var item in lookup)
            {
                listvalues.Add(item.Element(listitemname).Value);
            }

            return listvalues;
        }

        /// <summary>
        /// Used for the column mapping files in Export and TestSetup; the name is taken as given
        /// and ".txt" is appended.
        /// </summary>
        private static string GetConfigurationFilePath(string itemName)
        {
            string path = Assembly.GetExecutingAssembly().Location;
            // Config beside the assembly. For example, C:\Svc\App.dll gives
            // C:\Svc\Config\Customers.txt.
            return Path.Combine(Path.GetDirectoryName(path), "Config", itemName + ".txt");
        }

        /// <summary>
        /// Parses Users.txt as lines of an integer id, a tab and a name. For example, "12\tSales
        /// desk" maps 12 to "Sales desk". Lines with no tab, with the tab as the last character, or
        /// with a non-numeric id are skipped. Text after the first tab, further tabs included,
        /// becomes the name. A repeated id makes Add throw ArgumentException.
        /// </summary>
        private static IDictionary<int, string> HoneybeeUsers
        {
            get
            {
                IDictionary<int, string> users = new Dictionary<int, string>();

                string path = Assembly.GetExecutingAssembly().Location;
                path = Path.GetDirectoryName(path);
                using (var reader = File.OpenText(Path.Combine(path, "Config", "Users.txt")))
                {
                    while (!reader.EndOfStream)
                    {
                        var line = reader.ReadLine();
                        int iqUserIdentifier;
                        var tab = line.IndexOf('\t');
                        // The tab position check comes before Substring, so a line with no tab
                        // never reaches Substring(0, -1). The end check drops lines such as "5\t"
                        // whose name would be empty.
                        if (tab != -1 && tab != line.Length - 1 && int.TryParse(line.Substring(0, tab), out iqUserIdentifier))
                        {
                            users.Add(iqUserIdentifier, line.Substring(tab + 1));
                        }
                    }
                }
                return users;
            }
        }

        
        /// <summary>
        /// Reads Warehouses.txt with the same format and rules as Users.txt. It reads the file
        /// again on every access and throws on a repeated warehouse id.
        /// </summary>
        private static IDictionary<int, string> Warehouses
        {
            get
            {
                IDictionary<int, string> warehouses = new Dictionary<int, string>();

                string path = Assembly.GetExecutingAssembly().Location;
                path = Path.GetDirectoryName(path);
                using (var reader = File.OpenText(Path.Combine(path, "Config", "Warehouses.txt")))
                {
                    while (!reader.EndOfStream)
                    {
                        var line = reader.ReadLine();
                        int iqWarehouseIdentifier;
                        var tab = line.IndexOf('\t');
                        if (tab != -1 && tab != line.Length - 1 && int.TryParse(line.Substring(0, tab), out iqWarehouseIdentifier))
                        {
                            warehouses.Add(iqWarehouseIdentifier, line.Substring(tab + 1));
                        }
                    }
                }
                return warehouses;
            }
        }
    }
}
