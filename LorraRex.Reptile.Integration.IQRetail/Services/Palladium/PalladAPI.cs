/*
 * Connects this program to an external accounts system through its integration library, passing
 * XML text both ways. The Request methods fetch customers, stock, sales reps, sales orders and
 * sales invoices through Enquiries and parse the replies, and most of them first save the raw
 * reply as a text file under ServiceConfiguration.DropboxFolder. SubmitSalesDocument turns a table
 * of column headers and rows into a single document element inside a documents message and sends
 * it to the Documents method that matches the document type. GetSalesDocumentElements works out
 * the header fields and totals and looks up the customer, then GetOrderLineElements looks up each
 * product and builds the line elements. The two builders share a list of line values read by
 * position, and its layout changes with whether a Unit price column exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using LorraRex.Core.BasicTable;
using PalladiumSoftware.Integration;

namespace LorraRex.Reptile.Integration.IQRetail.Services.Palladium
{
    /// <summary>
    /// Holds no state of its own. Every call creates new Enquiries or Documents objects and reads
    /// company number, currency and VAT settings from ServiceConfiguration each time.
    /// </summary>
    class PalladAPI
    {
        /// <summary>
        /// Resolves a subfolder under ServiceConfiguration.DropboxFolder. The folder path is fixed
        /// once, when each static instance is first built.
        /// </summary>
        private class DropboxPath
        {
            public string FolderPath { get; private set; }

            public DropboxPath(string subFolderPath)
            {
                // Path.Combine joins with the platform separator. If subFolderPath is rooted, the
                // result is subFolderPath alone.
                FolderPath = Path.Combine(ServiceConfiguration.DropboxFolder, subFolderPath);
            }

            public string GetFilePath(string fileName)
            {
                return Path.Combine(FolderPath, fileName);
            }

            /// <summary>
            /// ExportsRoot points at the "Imports" subfolder, and every saved reply in this class
            /// goes there.
            /// </summary>
            public static readonly DropboxPath ExportsRoot = new DropboxPath("Imports");
            public static readonly DropboxPath ImportsRoot = new DropboxPath("Exports");
        }

        /// <summary>
        /// Fetches all customers for the configured company, saves the raw reply and returns it
        /// parsed.
        /// </summary>
        public XDocument RequestDebtor()
        {
            Trace.WriteLine("Requesting Customer Data");

            var customerDelta = new Enquiries().GetCustomers(ServiceConfiguration.CompanyNumber);
            var filePath = "Customers.txt";
            // The file is written before parsing, so the raw text is still kept on disk if the
            // reply is not valid XML. File.WriteAllText replaces any earlier Customers.txt, and it
            // throws if the folder does not exist.
            File.WriteAllText(DropboxPath.ExportsRoot.GetFilePath(filePath), customerDelta);

            // XDocument.Parse throws XmlException on malformed text, and that exception reaches
            // the caller.
            return XDocument.Parse(customerDelta);

        }

        /// <summary>
        /// Works like RequestDebtor for inventory items and overwrites Products.txt on every call.
        /// </summary>
        public XDocument RequestStock()
        {
            Trace.WriteLine("Requesting Product Data");          

            var stockDelta = new Enquiries().GetInventoryItems(ServiceConfiguration.CompanyNumber);
            var filePath = "Products.txt";
            File.WriteAllText(DropboxPath.ExportsRoot.GetFilePath(filePath), stockDelta);

            return XDocument.Parse(stockDelta);
        }

        /// <summary>
        /// Unlike the other Request methods, this one writes no file. The reply is only parsed.
        /// </summary>
        public XDocument RequestSalesReps()
        {
            Trace.WriteLine("Requesting Sales Rep Data");

            var salesReps = new Enquiries().GetSalesReps(ServiceConfiguration.CompanyNumber);

            return XDocument.Parse(salesReps);
        }

        /// <summary>
        /// The date range is passed to GetSalesOrders unchanged. SalesOrders.txt is overwritten on
        /// every call.
        /// </summary>
        public XDocument RequestSalesOrders(DateTime fromDate, DateTime toDate)
        {
            Trace.WriteLine("Requesting Sales Order Data");

            var salesOrderList = new Enquiries().GetSalesOrders(ServiceConfiguration.CompanyNumber, fromDate, toDate);
            var filePath = "SalesOrders.txt";
            File.WriteAllText(DropboxPath.ExportsRoot.GetFilePath(filePath), salesOrderList);

            return XDocument.Parse(salesOrderList);
        }

        /// <summary>
        /// Saves each reply under its own name, so earlier invoice pulls are kept rather than
        /// overwritten.
        /// </summary>
        public XDocument RequestSalesInvoices(DateTime fromDate, DateTime toDate)
        {
            Trace.WriteLine("Requesting Sales Invoices Data");

            var salesInvoiceList = new Enquiries().GetSalesInvoices(ServiceConfiguration.CompanyNumber, fromDate, toDate);
            // The name uses local time down to the second. Two calls within the same second would
            // write to the same file.
            var filePath = "SalesInvoices_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + ".txt";
            File.WriteAllText(DropboxPath.ExportsRoot.GetFilePath(filePath), salesInvoiceList);

            return XDocument.Parse(salesInvoiceList);
        }

        /// <summary>
        /// Returns the reply text from the matching Documents process method, or a fixed error
        /// message when no document element was built. documentType is matched without regard to
        /// case, and a null value throws at ToLower.
        /// </summary>
        public string SubmitSalesDocument(IList<ColumnInfo> columnNames, IEnumerable<ITableRow> lineItems, string documentType)
        {
            string result = null;

            {
                Trace.WriteLine("Building message");
                XElement messageXml;

                // Each case passes GetSalesDocumentElements the exact capitalised name it compares
                // against. For example, credit-note sign handling depends on the value
                // "CreditNote".
                switch (documentType.ToLower())
                {
                    case "invoice":
                        // GetSalesDocumentElements returns null when the customer lookup finds
                        // nothing. XElement ignores null content, so the documents element is then
                        // left empty.
                        messageXml = new XElement("documents", GetSalesDocumentElements(columnNames, lineItems, "Invoice"));
                        break;
                    case "order":
                        messageXml = new XElement("documents", GetSalesDocumentElements(columnNames, lineItems, "Order"));
                        break;
                    case "quote":
                        messageXml = new XElement("documents", GetSalesDocumentElements(columnNames, lineItems, "Quote"));
                        break;
                    case "freehandquote":
                        messageXml = new XElement("documents", GetSalesDocumentElements(columnNames, lineItems, "FreehandQuote"));
                        break;
                    case "creditnote":
                        messageXml = new XElement("documents", GetSalesDocumentElements(columnNames, lineItems, "CreditNote"));
                        break;
                    default:
                        // An unrecognised type also yields an empty documents element. It then
                        // takes the same early return below.
                        messageXml = new XElement("documents");
                        break;
                }
                
                Trace.WriteLine("messageXML built");
                // DisableFormatting keeps the text on a single line, so an empty element
                // serialises exactly to the string compared next.
                string message = messageXml.ToString(SaveOptions.DisableFormatting);
                // This string check is the only signal for a missing customer. The message
                // returned for it holds an errorMessage fragment, and callers get it in place of a
                // reply from the external system.
                if (message == "<documents />")
                {
                    return "Document failed to import into Palladium: <errorMessage>Customer not found on Palladium!</errorMessage>";
                }

                var documents = new Documents();
                                 
                // This second switch repeats the first one's cases. Because unknown types already
                // returned, result is always assigned here unless the process call throws.
                switch (documentType.ToLower())
                {
                    case "invoice":
                        result = documents.ProcessSalesInvoices(ServiceConfiguration.CompanyNumber, message);
                        break;
                    case "order":
                        result = documents.ProcessSalesOrders(ServiceConfiguration.CompanyNumber, message);
                        break;
                    case "quote":
                        result = documents.ProcessSalesQuotes(ServiceConfiguration.CompanyNumber, message);
                        break;
                    case "freehandquote":
                        result = documents.ProcessSalesFHQuotes(ServiceConfiguration.CompanyNumber, message);
                        break;
                    case "creditnote":
                        result = documents.ProcessCreditNotes(ServiceConfiguration.CompanyNumber, message);
                        break;
                }

                // In this two-argument overload the first argument is the message and the second
                // is the category. The upper-cased type is therefore logged under the "Processing
                // Result:" category.
                Trace.WriteLine(documentType.ToUpper(), "Processing Result:");
                Trace.WriteLine(result);

            }
            return result;


        }

        /// <summary>
        /// Builds one document element from a table whose rows are document lines, with header
        /// fields taken from the first row. It returns null when the customer is not found.
        /// Required columns are ID, User, Date, Customer code, Reference, Product code, Unit name
        /// and Quantity, plus Discount and List price when Unit price is present. A missing
        /// required column throws KeyNotFoundException, and an empty table throws
        /// ArgumentOutOfRangeException when the first row is read.
        /// </summary>
        private static XElement GetSalesDocumentElements(IList<ColumnInfo> columnNames, IEnumerable<ITableRow> lineItems, string documentType)
        {
            var lineElements = new List<XElement>();
            var itemsInfo = new Dictionary<int, IList<string>>();
            var serviceLineNo = 0;

            bool pricesIncludeVAT = ServiceConfiguration.PricesIncludeVAT;
            DateTime documentDate = DateTime.Now;
            var documentInternalId = default(string);
            var orderedBy = default(string);
            var customerCode = default(string);
            var title = default(string);
            var total = default(decimal);
            var discountPercentage = decimal.Zero;
            var vatPercentage = decimal.Zero;
            var vatAmount = default(decimal);
            decimal documentWeight = 0;
            string shipping = "";
            string notes = "";
            string department = "";

            Trace.WriteLine("Starting the processing of the order");

            //Move all the data into a dictionary for easy accesing
            Dictionary<string, List<string>> columnValues = new Dictionary<string, List<string>>();
            // Dictionary.Add throws ArgumentException if two columns share a name.
            foreach (ColumnInfo item in columnNames.ToList())
            {
                columnValues.Add(item.Name, new List<string>());
            }

            int rowIndex = 0;
            int columnIndex = 0;
            // Pivots the rows into one list of strings per column. Cells are matched to columns by
            // position, so a row with more cells than columnNames throws
            // ArgumentOutOfRangeException. A row with fewer cells leaves the later columns' lists
            // shorter.
            foreach (ITableRow tabRow in lineItems)
            {
                columnIndex = 0;
                foreach (object item in tabRow)
                {
                    if (item != null)
                    {
                        // Values are stored as strings and parsed again below with
                        // InvariantCulture, so numeric cells must use '.' as the decimal point.
                        columnValues[columnNames.ToList()[columnIndex].Name].Add(item.ToString());
                    }
                    else
                    {
                        // A null cell becomes an empty string. Optional fields treat an empty
                        // string as "not given", while decimal.Parse throws on it.
                        columnValues[columnNames.ToList()[columnIndex].Name].Add("");
                    }

                    columnIndex++;
                }               
                rowIndex++;
            }
            //columnValues now has all the data

            bool hasPrices = true; 
            // Whether prices exist depends only on the presence of the Unit price column. That
            // choice sets the layout of every line's value list and which XML elements are
            // emitted.
            if (!columnValues.ContainsKey("Unit price"))
            {
                Trace.WriteLine("Unit price not spesified - submiting order without pricing");
                hasPrices = false;
            }

            //ID
            documentInternalId = columnValues["ID"][0].ToString();

            //User
            orderedBy = columnValues["User"][0].ToString();

            //Date
            documentDate = ParseDate(columnValues["Date"][0].ToString().Replace("/","-"));

            //Customer code
            customerCode = columnValues["Customer code"][0].ToString();

            //Reference
            title = columnValues["Reference"][0].ToString();

            //VAT
            try
            {
                // Turns a rate into a multiplier, for example "0.15" into 1.15. If the column is
                // missing or does not parse, the multiplier is 1.0, so all line tax works out to
                // zero.
                vatPercentage = decimal.Parse(columnValues["VAT"][0].ToString(), CultureInfo.InvariantCulture) + decimal.Parse("1.0", CultureInfo.InvariantCulture);
            }
            catch {Console.WriteLine("No VAT percentage spesified in order file");vatPercentage = decimal.Parse("1.0", CultureInfo.InvariantCulture);}

            //Discount
            if(hasPrices) discountPercentage = decimal.Parse(columnValues["Discount"][0].ToString(), CultureInfo.InvariantCulture);

            // These optional header fields stay "" when their column is missing. An empty shipping
            // value is later replaced by the customer address.
            try { shipping = columnValues["Shipping Address"][0].ToString(); } catch { Trace.WriteLine("Shipping address not found in order file"); }

            try { notes = columnValues["Notes"][0].ToString(); } catch { Trace.WriteLine("Document notes not found in order file"); }

            try { department = columnValues["Department"][0].ToString(); } catch { Trace.WriteLine("Department not found in order file"); }

            //Loop trough lists
            for (int IDCounter = 0; IDCounter < columnValues["ID"].Count; IDCounter++)
            {
                // Line keys start at 1 and rise by one per row. The number of rows comes from the
                // ID column's list.
                serviceLineNo++;

                // Product code, Unit name and Quantity are required on every line. Quantity must
                // be a decimal in invariant form, so "2.5" parses but "2,5" throws.
                string productCode = columnValues["Product code"][IDCounter].ToString();
                string unitCode = columnValues["Unit name"][IDCounter].ToString();
                decimal quantity = decimal.Parse(columnValues["Quantity"][IDCounter].ToString(), CultureInfo.InvariantCulture);
                decimal lineDiscountPercentage = default(decimal), lineDiscountAmount = default(decimal), listPrice = default(decimal), unitPrice = default(decimal), cost = default(decimal);

                string location = "";
                string taxcode = "";

                decimal itemWeight = default(decimal);

                bool extraDiscount = false;

                // Weight, Location, Cost and Tax code are optional per line. A missing column or
                // an unparsable number leaves 0 or "". Location and tax code may be filled in
                // later from the product record.
                try { itemWeight = decimal.Parse(columnValues["Weight"][IDCounter].ToString(), CultureInfo.InvariantCulture); }
                catch { Trace.WriteLine("Weight not spesified."); }

                try { location = columnValues["Location"][IDCounter].ToString(); }
                catch { Trace.WriteLine("Location not spesified."); }

                try { cost = decimal.Parse(columnValues["Cost"][IDCounter].ToString(), CultureInfo.InvariantCulture); }
                catch { Trace.WriteLine("Cost not spesified."); }

                try { taxcode = columnValues["Tax code"][IDCounter].ToString(); Trace.WriteLine("Line tax code found in file:" + taxcode); }
                catch { Trace.WriteLine("Line tax code not spesified."); }

                // Both discount columns must parse for the file's values to be used. If either one
                // fails, both are reset to zero and the discount is derived from list and unit
                // price instead.
                try
                {
                    lineDiscountAmount = decimal.Parse(columnValues["Line Discount Amount"][IDCounter].ToString(), CultureInfo.InvariantCulture);
                    lineDiscountPercentage = decimal.Parse(columnValues["Line Discount Percentage"][IDCounter].ToString(), CultureInfo.InvariantCulture);
                    extraDiscount = true;
                }
                catch
                {
                    Trace.WriteLine("Line Discount Amount & Percentage not spesified.");
                    lineDiscountPercentage = default(decimal);
                    lineDiscountAmount = default(decimal);
                }

                // The null check always passes, because the stored values are non-null strings. An
                // empty Unit price cell therefore throws at decimal.Parse.
                if (hasPrices && columnValues["Unit price"][IDCounter].ToString() != null)
                {
                    unitPrice = decimal.Parse(columnValues["Unit price"][IDCounter].ToString(), CultureInfo.InvariantCulture);
                    // Reading List price throws KeyNotFoundException if that column is missing
                    // while Unit price is present.
                    if (columnValues["List price"][IDCounter].ToString() != null)
                    {
                        listPrice = decimal.Parse(columnValues["List price"][IDCounter].ToString(), CultureInfo.InvariantCulture);
                        if (!extraDiscount)
                        {
                            //Calculate price after discount
                            lineDiscountAmount = listPrice - unitPrice;

                            //Calculate discount percentage
                            if (listPrice != 0)
                            {
                                // Example: list price 100 and unit price 85 give an amount of 15
                                // and a percentage of 15. A zero list price leaves the percentage
                                // at 0 and avoids division by zero.
                                lineDiscountPercentage = (lineDiscountAmount / listPrice) * 100;
                            }

                            //Ensure we don't have negatives in our dif calcs
                            if (lineDiscountPercentage < 0)
                                lineDiscountPercentage = default(decimal);
                            // A unit price above the list price would give a negative discount, so
                            // both values are clamped to zero.
                            if (lineDiscountAmount < 0)
                                lineDiscountAmount = default(decimal);
                        }
                    }
                }

                //Caclulate the bottom line numbers
                decimal lineTotal = default(decimal), lineTax = default(decimal);
                // The line total uses the discounted unit price. Example: quantity 2, unit price
                // 85 and multiplier 1.15 give lineTotal 170 and lineTax 25.5, both added to the
                // document sums.
                if (hasPrices)
                {
                    lineTotal = quantity * unitPrice;
                    lineTax = (lineTotal * vatPercentage) - lineTotal;
                    total += lineTotal;
                    vatAmount += lineTax;

                    //Add the discount to unit price so we post the original list price to Palladium
                    unitPrice = unitPrice + lineDiscountAmount;

                    // The weight is added before any credit-note negation, so the document weight
                    // stays positive.
                    documentWeight = documentWeight + (itemWeight * quantity);

                    // Negation happens after the sums were updated, so total and vatAmount stay
                    // positive until the document-level negation below. The discount amount later
                    // computed as quantity times lineDiscountAmount also turns negative, because
                    // it uses the negated quantity.
                    if (documentType == "CreditNote")
                    {
                        //If this is a credit note we need to make the values negative
                        quantity = decimal.Negate(quantity);
                        lineTax = decimal.Negate(lineTax);
                        lineTotal = decimal.Negate(lineTotal);
                    }
                }
                
                // The position of each value is a contract with GetOrderLineElements. With prices
                // the order is 0 code, 1 qty, 2 unit price, 3 line total, 4 unit, 5 tax, 6
                // discount %, 7 discount amount, 8 weight, 9 location, 10 cost, 11 tax code.
                // Without prices it is 0 code, 1 qty, 2 unit, 3 location, 4 tax code.
                var lineValues = new List<string>();
                lineValues.Add(productCode);
                // Convert.ToString formats decimals with the current culture, so under a comma
                // culture these strings already carry ','.
                lineValues.Add(Convert.ToString(quantity));
                if (hasPrices) lineValues.Add(Convert.ToString(unitPrice));
                if (hasPrices) lineValues.Add(Convert.ToString(lineTotal));
                lineValues.Add(Convert.ToString(unitCode));
                if (hasPrices) lineValues.Add(Convert.ToString(lineTax));
                if (hasPrices) lineValues.Add(Convert.ToString(lineDiscountPercentage));
                // Sends the discount for the whole line, for example 2 × 15 = 30, rather than the
                // discount for a single unit.
                if (hasPrices) lineValues.Add(Convert.ToString(quantity * lineDiscountAmount));
                if (hasPrices) lineValues.Add(Convert.ToString(itemWeight));
                lineValues.Add(Convert.ToString(location));
                if (hasPrices) lineValues.Add(Convert.ToString(cost));
                lineValues.Add(Convert.ToString(taxcode));
                Trace.WriteLine("Received all the data");
                foreach (string item in lineValues) { Trace.WriteLine("LineItemValue: " + item.ToString()); }
                itemsInfo[serviceLineNo] = lineValues;
            }
            Trace.WriteLine("Received all the data");

            PalladiumSoftware.Integration.Enquiries enquiries = new PalladiumSoftware.Integration.Enquiries();
            // Queries a single customer by number. The reply is matched below as exact text and
            // then read as XML.
            string customerQuery = new XElement("customerEnquiries", new XElement("customer", new XElement("number", customerCode))).ToString();
            string customerDetails = enquiries.GetCustomers(ServiceConfiguration.CompanyNumber, customerQuery);
            System.Diagnostics.Trace.WriteLine("===================== CUSTOMER DETAILS =====================");
            System.Diagnostics.Trace.WriteLine(customerDetails);
            // The reply is parsed before the not-found check, so a malformed reply throws even for
            // a missing customer.
            XDocument customerDocument = XDocument.Parse(customerDetails);
            // The match is on exact text. A reply that reports zero results in any other form will
            // pass this check and fail at the element reads below.
            if (customerDetails.Contains("<customerEnquiries total=\"0\"></customerEnquiries>"))
            {
                return null;
            }
            // Builds the sold-to block from the customer record. Each non-empty part is followed
            // by a newline, and postal is placed after an extra blank line. For example, name A,
            // city B and postal C give "A\nB\n\nC".
            string fullName = "";
            // Each of these reads assumes the element exists. A missing element returns null, and
            // reading its Value throws NullReferenceException.
            if (customerDocument.Element("customerEnquiries").Element("customer").Element("name").Value.ToString() != "") { fullName = customerDocument.Element("customerEnquiries").Element("customer").Element("name").Value.ToString() + "\n"; }
            if (customerDocument.Element("customerEnquiries").Element("customer").Element("street1").Value.ToString() != "") { fullName = fullName + customerDocument.Element("customerEnquiries").Element("customer").Element("street1").Value.ToString() + "\n"; }
            if (customerDocument.Element("customerEnquiries").Element("customer").Element("street2").Value.ToString() != "") { fullName = fullName + customerDocument.Element("customerEnquiries").Element("customer").Element("street2").Value.ToString() + "\n"; }
            if (customerDocument.Element("customerEnquiries").Element("customer").Element("city").Value.ToString() != "") { fullName = fullName + customerDocument.Element("customerEnquiries").Element("customer").Element("city").Value.ToString() + "\n"; }
            if (customerDocument.Element("customerEnquiries").Element("customer").Element("province").Value.ToString() != "") { fullName = fullName + customerDocument.Element("customerEnquiries").Element("customer").Element("province").Value.ToString() + "\n"; }
            if (customerDocument.Element("customerEnquiries").Element("customer").Element("postal").Value.ToString() != "") { fullName = fullName + "\n" + customerDocument.Element("customerEnquiries").Element("customer").Element("postal").Value.ToString(); }

            // The customer's payment term is copied into the document and is required in the
            // reply.
            string term = customerDocument.Element("customerEnquiries").Element("customer").Element("term").Value.ToString();
            decimal totalTax = 0;
            decimal discountAmount = 0;
            decimal totalAfterVAT = 0;

            if (hasPrices)
            {
                //Document discount is applied to the tax and the subtotal, then the tax is added.
                totalTax = vatAmount - ((discountPercentage / 100) * vatAmount);
                // Example: total 170, vatAmount 25.5 and a 10% discount give totalTax 22.95,
                // discountAmount 17 and totalAfterVAT 175.95. subTotal is sent before the
                // discount.
                discountAmount = (discountPercentage / 100) * total;

                totalAfterVAT = total - discountAmount + totalTax;

                //Make the numbers negative if this is a credit note
                if(documentType == "CreditNote")
                {
                    // Only these three are negated for credit notes. discountAmount and
                    // documentWeight stay positive.
                    total = decimal.Negate(total);
                    totalTax = decimal.Negate(totalTax);
                    totalAfterVAT = decimal.Negate(totalAfterVAT);
                }
            }

            // If no shipping address was given, the sold-to block is used as the ship-to address.
            if (shipping == "")
            {
                shipping = fullName;
            }

            XElement x = new XElement("document");
            // NumberDecimalSeparator is a string, and Convert.ToChar throws unless it is exactly
            // one character.
            char decimalSeperator = Convert.ToChar(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);

            if (hasPrices)
            {
                // XElement writes decimal content with XmlConvert, which always uses '.'. So this
                // branch can pass the decimals directly, and docDate still follows the current
                // culture's date format.
                if (decimalSeperator == '.')
                {
                    x = new XElement("document",
                         new XElement("docNo", documentInternalId),
                         new XElement("docDate", documentDate.ToString()),
                         new XElement("currencyCode", ServiceConfiguration.Currency),
                         new XElement("custNumber", customerCode),
                         new XElement("soldTo", fullName),
                         new XElement("shipTo", shipping),
                         new XElement("notes", notes),
                         new XElement("department", department),
                         new XElement("reference", title),
                         new XElement("subTotal", total),
                         new XElement("discountPerc", discountPercentage),
                         new XElement("discountAmount", discountAmount),
                         new XElement("tax", totalTax),
                         new XElement("total", totalAfterVAT),
                         new XElement("salesName", orderedBy),
                         new XElement("term", term),
                         new XElement("TotalWeight", documentWeight),
                         new XElement("lines", GetOrderLineElements(itemsInfo, documentType, hasPrices))); }


                else if (decimalSeperator == ',')
                {
                    // Decimals go through Convert.ToString, which uses the current culture and so
                    // writes ','. The Replace then handles any '.' that remains, so the header
                    // totals come out comma-separated.
                    x = new XElement("document",
                         new XElement("docNo", documentInternalId),
                         new XElement("docDate", documentDate.ToString()),
                         new XElement("currencyCode", ServiceConfiguration.Currency),
                         new XElement("custNumber", customerCode),
                         new XElement("soldTo", fullName),
                         new XElement("shipTo", shipping),
                         new XElement("notes", notes),
                         new XElement("department", department),
                         new XElement("reference", title),
                         new XElement("subTotal", Convert.ToString(total).Replace('.', ',')),
                         new XElement("discountPerc", Convert.ToString(discountPercentage).Replace('.', ',')),
                         new XElement("discountAmount", Convert.ToString(discountAmount).Replace('.', ',')),
                         new XElement("tax", Convert.ToString(totalTax).Replace('.', ',')),
                         new XElement("total", Convert.ToString(totalAfterVAT).Replace('.', ',')),
                         new XElement("salesName", orderedBy),
                         new XElement("term", term),
                         new XElement("TotalWeight", Convert.ToString(documentWeight).Replace('.', ',')),
                         new XElement("lines", GetOrderLineElements(itemsInfo, documentType, hasPrices)));
                }
                else
                {
                    //Palladium software does not provide setting to change the file sperator and instead assumes default of UK and Europe.
                    Console.WriteLine("NumberDecimalSeperator not set in Config");
                    // Environment.Exit ends the whole process with exit code 0 and does not
                    // return, so no document is produced.
                    Environment.Exit(0);
                }
            }
            else
            {
                // Without prices, both separator branches build the same element with no totals or
                // weight. The separator only decides whether the process exits.
                if (decimalSeperator == '.')
                {
                    x = new XElement("document",
                         new XElement("docNo", documentInternalId),
                         new XElement("docDate", documentDate.ToString()),
                         new XElement("currencyCode", ServiceConfiguration.Currency),
                         new XElement("custNumber", customerCode),
                         new XElement("soldTo", fullName),
                         new XElement("shipTo", shipping),
                         new XElement("notes", notes),
                         new XElement("department", department),
                         new XElement("reference", title),
                         new XElement("salesName", orderedBy),
                         new XElement("term", term),
                         new XElement("lines", GetOrderLineElements(itemsInfo, documentType, hasPrices)));
                }
                else if (decimalSeperator == ',')
                {
                    x = new XElement("document",
                         new XElement("docNo", documentInternalId),
                         new XElement("docDate", documentDate.ToString()),
                         new XElement("currencyCode", ServiceConfiguration.Currency),
                         new XElement("custNumber", customerCode),
                         new XElement("soldTo", fullName),
                         new XElement("shipTo", shipping),
                         new XElement("notes", notes),
                         new XElement("department", department),
                         new XElement("reference", title),
                         new XElement("salesName", orderedBy),
                         new XElement("term", term),
                         new XElement("lines", GetOrderLineElements(itemsInfo, documentType, hasPrices)));
                }
                else
                {
                    //Palladium software does not provide setting to change the file sperator and instead assumes default of UK and Europe.
                    Console.WriteLine("NumberDecimalSeperator not set in Config");
                    Environment.Exit(0);
                }
            }
            Trace.WriteLine("Built the salesorderxml successfully");
            Trace.WriteLine("===================== FULL XML TO POST =====================");
            Trace.WriteLine(x.ToString());
            Trace.WriteLine("============================================================");
            return x;
        }

        /// <summary>
        /// Turns each stored line into a line element, calling the inventory enquiry once per line.
        /// pricesAvailable must match the hasPrices flag used to fill the value lists, or the
        /// positional reads pick the wrong fields or run out of range.
        /// </summary>
        private static IEnumerable<XElement> GetOrderLineElements(Dictionary<int, IList<string>> itemsInfo, string documentType, bool pricesAvailable)
        {        
            var lineElements = new List<XElement>();
            bool pricesIncludeVAT = ServiceConfiguration.PricesIncludeVAT;

            int lineNo = 0;

            // lineNo is counted separately from the dictionary keys and starts at 1 in enumeration
            // order.
            foreach (int itemLineNo in itemsInfo.Keys)
            {
                lineNo++;
                var values = itemsInfo[itemLineNo];

                PalladiumSoftware.Integration.Enquiries enquiries = new PalladiumSoftware.Integration.Enquiries();
                // Looks up the product by the line's product code, values[0].
                string itemQuery = new XElement("inventoryItemsEnquiries", new XElement("inventoryItem", new XElement("partNumber", values[0]))).ToString();
                Trace.WriteLine("===================== CALLING PRODUCTS API =====================");
                Trace.WriteLine(itemQuery);
                string itemDetails = enquiries.GetInventoryItems(ServiceConfiguration.CompanyNumber, itemQuery);
                Trace.WriteLine("===================== PRODUCT DETAILS =====================");
                Trace.WriteLine(itemDetails);

                //Load and read the xml
                XDocument itemDocument = XDocument.Parse(itemDetails);

                // Assumes the reply holds an inventoryItem. An unknown product makes Element
                // return null and throws NullReferenceException here.
                string type = itemDocument.Element("inventoryItemsEnquiries").Element("inventoryItem").Element("type").Value.ToString();
                string category = itemDocument.Element("inventoryItemsEnquiries").Element("inventoryItem").Element("category").Value.ToString();

                string taxCode = "";
                string location = "";

                if(pricesAvailable)
                {
                    // A location or tax code taken from the file wins. Otherwise the product's
                    // first listed location and its tax code are used, and the value stays "" if
                    // those elements are missing.
                    if (values[9] != "") location = values[9];
                    else try { location = itemDocument.Element("inventoryItemsEnquiries").Element("inventoryItem").Element("locations").Element("location").Element("name").Value.ToString(); } catch { Trace.WriteLine("Product location not found"); }

                    if (values[11] != "") taxCode = values[11];
                    else try { taxCode = itemDocument.Element("inventoryItemsEnquiries").Element("inventoryItem").Element("taxCode").Value.ToString(); } catch { Trace.WriteLine("Product tax code not found"); }
                }
                else
                {
                    // Without prices the value list is shorter, so location and tax code sit at
                    // positions 3 and 4.
                    if (values[3] != "") location = values[3];
                    else try { location = itemDocument.Element("inventoryItemsEnquiries").Element("inventoryItem").Element("locations").Element("location").Element("name").Value.ToString(); } catch { Trace.WriteLine("Product location not found"); }

                    if (values[4] != "") taxCode = values[4];
                    else try { taxCode = itemDocument.Element("inventoryItemsEnquiries").Element("inventoryItem").Element("taxCode").Value.ToString(); } catch { Trace.WriteLine("Product tax code not found"); }
                }

                // The unit of measure sent is the product's sellUnit from the lookup.
                string unitOfMeasure = itemDocument.Element("inventoryItemsEnquiries").Element("inventoryItem").Element("sellUnit").Value.ToString();

                char decimalSeperatorCharacter = Convert.ToChar(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);

                if (pricesAvailable)
                {
                    if (decimalSeperatorCharacter == '.')
                    {
                        // isPriceTaxInclusive comes from the configuration flag and is written as
                        // "true" or "false". The numeric strings were already formatted when the
                        // value list was built.
                        var lineElement = new XElement("line",
                            new XElement("lineNo", lineNo),
                            new XElement("partNumber", values[0]),
                            new XElement("location", location),
                            new XElement("qty", values[1]),
                            new XElement("unitOfMeasure", unitOfMeasure),
                            new XElement("itemWeight", values[8]),
                            new XElement("cost", @values[10]),
                            new XElement("type", type),
                            new XElement("taxCode", taxCode),
                            new XElement("isPriceTaxInclusive", pricesIncludeVAT),
                            new XElement("unitPrice", values[2]),
                            new XElement("lineDiscountPerc", values[6]),
                            new XElement("lineDiscountAmt", values[7]),
                            new XElement("lineTax", values[5]),
                            new XElement("lineTotal", values[3]));

                        lineElements.Add(lineElement);
                    }
                    else if (decimalSeperatorCharacter == ',')
                    {
                        // The Replace calls turn any '.' left in the already-formatted strings
                        // into ','. This lines them up with the comma form used in the header.
                        var lineElement = new XElement("line",
                            new XElement("lineNo", lineNo),
                            new XElement("partNumber", values[0]),
                            new XElement("location", location),
                            new XElement("qty", Convert.ToString(values[1]).Replace('.', ',')),
                            new XElement("unitOfMeasure", unitOfMeasure),
                            new XElement("itemWeight", Convert.ToString(values[8]).Replace('.', ',')),
                            new XElement("cost", Convert.ToString(values[10]).Replace('.', ',')),
                            new XElement("type", type),
                            new XElement("taxCode", taxCode),
                            new XElement("isPriceTaxInclusive", pricesIncludeVAT),
                            new XElement("unitPrice", Convert.ToString(values[2]).Replace('.', ',')),
                            new XElement("lineDiscountPerc", Convert.ToString(values[6]).Replace('.', ',')),
                            new XElement("lineDiscountAmt", Convert.ToString(values[7]).Replace('.', ',')),
                            new XElement("lineTax", Convert.ToString(values[5]).Replace('.', ',')),
                            new XElement("lineTotal", Convert.ToString(values[3]).Replace('.', ',')));
                        lineElements.Add(lineElement);
                    }
                    else
                    {
                        Console.WriteLine("CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator not found");
                        // The process ends with exit code 0 partway through building the lines,
                        // and nothing is returned.
                        Environment.Exit(0);
                    }
                }
                else
                {
                    if (decimalSeperatorCharacter == '.')
                    {
                        // The price-free line sends only identity, quantity, unit, location, type
                        // and tax fields. Here too the two separator branches differ only in how
                        // qty is formatted.
                        var lineElement = new XElement("line",
                            new XElement("lineNo", lineNo),
                            new XElement("partNumber", values[0]),
                            new XElement("location", location),
                            new XElement("qty", values[1]),
                            new XElement("unitOfMeasure", unitOfMeasure),
                            new XElement("type", type),
                            new XElement("taxCode", taxCode),
                            new XElement("isPriceTaxInclusive", pricesIncludeVAT));

                        lineElements.Add(lineElement);
                    }
                    else if (decimalSeperatorCharacter == ',')
                    {
                        var lineElement = new XElement("line",
                            new XElement("lineNo", lineNo),
                            new XElement("partNumber", values[0]),
                            new XElement("location", location),
                            new XElement("qty", Convert.ToString(values[1]).Replace('.', ',')),
                            new XElement("unitOfMeasure", unitOfMeasure),
                            new XElement("type", type),
                            new XElement("taxCode", taxCode),
                            new XElement("isPriceTaxInclusive", pricesIncludeVAT));
                        lineElements.Add(lineElement);
                    }
                    else
                    {
                        Console.WriteLine("CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator not found");
                        Environment.Exit(0);
                    }
                }

                
            }

            return lineElements;
        }

        /// <summary>
        /// Tries four exact formats in turn and throws FormatException if none matches. The caller
        /// has already turned '/' into '-', so "yyyy/MM/dd" input is accepted as well.
        /// </summary>
        public static DateTime ParseDate(string dateToParse)
        {
            //convert from string to DateTime using defined culture info
            try
            {
                // This format accepts a bare date only. Any time part makes it fail and move on to
                // the next format.
                return DateTime.ParseExact(dateToParse, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            catch
            {
                try
                {
                    // This format is a 12-hour time with a colon before the AM/PM marker. The next
                    // one has a space there instead.
                    return DateTime.ParseExact(dateToParse, "yyyy-MM-dd hh:mm:ss:tt", CultureInfo.InvariantCulture);
                }
                catch
                {
                    try
                    {
                        return DateTime.ParseExact(dateToParse, "yyyy-MM-dd hh:mm:ss tt", CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        // The last format needs exactly six fractional-second digits. "yyyy-MM-dd
                        // HH:mm:ss" without a fraction matches none of the four formats, and the
                        // exception from this call reaches the caller.
                        return DateTime.ParseExact(dateToParse, "yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture);
                    }
                }
            }
        }
    }
}
