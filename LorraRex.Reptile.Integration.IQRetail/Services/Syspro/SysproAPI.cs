/*
 * Reads from and posts to Syspro business objects through the Encore library, and turns failed
 * postings into SysproAPIException. Each method that logs on maps
 * ServiceConfiguration.TerminalNumber to an Encore instance, logs on with the configured user and
 * company settings, makes one or more Query or Transaction.Post calls, then logs off. The debtor
 * and sales read methods first query a list object and parse it into a dictionary keyed by
 * customer code or sales order number. They then query a detail object for each key and merge
 * selected fields into a new root element. The order submission path turns table rows into
 * position-indexed string lists in GetOrderElements, renders them as StockLine elements in
 * GetItemElements, and posts the SalesOrder XML to SORTOI.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;
using Encore;
using LorraRex.Core.BasicTable;
using CsvHelper.Configuration;

namespace LorraRex.Reptile.Integration.IQRetail.Services.Syspro
{
    /// <summary>
    /// This exception is thrown when Syspro API returns an error.
    /// </summary>
    class SysproAPIException : Exception
    {
        /// <summary>
        /// Both submit methods in this class pass 1 here, so the code alone does not tell one
        /// failure from another; the full Syspro reply travels in SysErrorString.
        /// </summary>
        public int SysErrorCode { get; private set; }
        public string SysErrorString { get; private set; }
        /// <summary>
        /// Neither value is passed to the base Exception, so Message keeps the framework default
        /// text and the details are visible only through these properties or ToString.
        /// </summary>
        public SysproAPIException(int sysErrorCode, string sysErrorString)
        {
            SysErrorCode = sysErrorCode;
            SysErrorString = sysErrorString;
        }
        public override string ToString()
        {
            // Overriding ToString drops the stack trace that Exception.ToString would add, so
            // anything that logs the exception prints only the code and the reply text.
            return "Code: " + SysErrorCode + "  IQErrorString: " + SysErrorString;
        }
    }

    // Class for communication with Syspro
    class SysproAPI
    {
        /// <summary>
        /// The ReqestData function, makes a request to a given business object in Syspro and returns the data as an XDOcument.
        /// </summary>
        public XDocument RequestData(string businessObject)
        {
            string returnResult; 
            // The request has no key or options, only an empty Query root, so the business object
            // is queried without any filter from this side.
            string requestString = "<Query/>";
            var utilities = new Utilities();
            
            Console.WriteLine("Logging on to Syspro");
            // This default means a terminal number outside "0" to "9", such as null, "10" or " 1",
            // falls through every case and uses instance 0 instead of failing. A switch on a null
            // string matches no case and does not throw.
            var sysproInstance = Instance.EncoreInstance_0;
            switch (ServiceConfiguration.TerminalNumber)
            {
                case "0":
                    sysproInstance = Instance.EncoreInstance_0;
                    break;
                case "1":
                    sysproInstance = Instance.EncoreInstance_1;
                    break;
                case "2":
                    sysproInstance = Instance.EncoreInstance_2;
                    break;
                case "3":
                    sysproInstance = Instance.EncoreInstance_3;
                    break;
                case "4":
                    sysproInstance = Instance.EncoreInstance_4;
                    break;
                case "5":
                    sysproInstance = Instance.EncoreInstance_5;
                    break;
                case "6":
                    sysproInstance = Instance.EncoreInstance_6;
                    break;
                case "7":
                    sysproInstance = Instance.EncoreInstance_7;
                    break;
                case "8":
                    sysproInstance = Instance.EncoreInstance_8;
                    break;
                case "9":
                    sysproInstance = Instance.EncoreInstance_9;
                    break;
            } //end switch

            // Each public call logs on here and logs off with the same userId. The session is
            // not reused across calls.
            var userId = utilities.Logon(ServiceConfiguration.UserNumber, ServiceConfiguration.UserPassword, ServiceConfiguration.CompanyNumber, ServiceConfiguration.CompanyPassword, Language.ENGLISH, LogDetail.ldNoDebug, sysproInstance, "");
            Trace.WriteLine("Requesting Data");
            var query = new Query();


            // If Query throws, the Logoff on the next line is not reached. A parse failure in
            // XDocument.Parse below happens after Logoff has already run.
            returnResult = query.Query(userId, businessObject, requestString);
            utilities.Logoff(userId);
            Trace.WriteLine(returnResult);
            // XDocument.Parse throws XmlException when the reply is not well-formed XML. Callers
            // get no other signal of a bad reply.
            return XDocument.Parse(returnResult);
        } //End RequestData
        /// <summary>
        /// Custom request data function for the arsq08 object. First a request is made for the arsq08 object which is stored in a dictionary using customer code as a key for the Xdocument data.
        /// This list of customers is then iterated through and the object arsqry is requested for each customer, inserting additional data into the XElement, which is then returned as an XDocument 
        /// </summary>
        public XDocument RequestDebtorsData()
        {
            string returnResult;
            string requestString = "<Query/>";
            var utilities = new Utilities();

            Trace.WriteLine("Logging on to Syspro");
            var sysproInstance = Instance.EncoreInstance_0;
            switch (ServiceConfiguration.TerminalNumber)
            {
                case "0":
                    sysproInstance = Instance.EncoreInstance_0;
                    break;
                case "1":
                    sysproInstance = Instance.EncoreInstance_1;
                    break;
                case "2":
                    sysproInstance = Instance.EncoreInstance_2;
                    break;
                case "3":
                    sysproInstance = Instance.EncoreInstance_3;
                    break;
                case "4":
                    sysproInstance = Instance.EncoreInstance_4;
                    break;
                case "5":
                    sysproInstance = Instance.EncoreInstance_5;
                    break;
                case "6":
                    sysproInstance = Instance.EncoreInstance_6;
                    break;
                case "7":
                    sysproInstance = Instance.EncoreInstance_7;
                    break;
                case "8":
                    sysproInstance = Instance.EncoreInstance_8;
                    break;
                case "9":
                    sysproInstance = Instance.EncoreInstance_9;
                    break;
            } //end switch

            var userId = utilities.Logon(ServiceConfiguration.UserNumber, ServiceConfiguration.UserPassword, ServiceConfiguration.CompanyNumber, ServiceConfiguration.CompanyPassword, Language.ENGLISH, LogDetail.ldNoDebug, sysproInstance, "");
            Console.WriteLine("Requesting Data from ARSQ08");
            var query = new Query();
            // The whole ARSQ08 reply is one string holding every customer; GetCustomerCodeList
            // splits it into one element per customer code.
            returnResult = query.Query(userId, "ARSQ08", requestString);
            Trace.WriteLine(returnResult);
            Console.WriteLine("Data Received");
            //parse return result into a dictionary object, with key=customer code and value = contents of that customer XML
            var customerListDict = GetCustomerCodeList(returnResult);
            Trace.WriteLine("Dict created");
            // This loop only traces the dictionary and does not change it.
            foreach (var customer in customerListDict)
            {
                Trace.WriteLine(customer.Key + " - " + customer.Value.ToString());
            }

            // Reset so the catch block below does not trace the ARSQ08 list if the first customer
            // fails before its own reply arrives.
            returnResult = "";
            // New root that receives one copy of each customer element that was fully enriched.
            // Customers that fail are left out, so the result can hold fewer customers than the
            // list.
            var result = XElement.Parse("<ARListOfCustomers/>");
            Trace.WriteLine("Starting the next step");
            // The counter is only written to the trace and plays no part in the result.
            int debtordetailscount = 0;
            //The following code is executed for each customer object. The Customer object is requested from syspro using the code, then added to a 
            //new parent element and returned as an XDocument.
            foreach (var customer in customerListDict)
            {
                // Any failure for one customer (the query, the parse or a missing field) is
                // caught, so that customer is skipped and the loop goes on with the next key.
                try
                {
                    Trace.WriteLine("Requesting data for customer:" + customer.Key);
                    // An ampersand in the customer code is escaped so the request stays
                    // well-formed XML. For example, "A&B" is sent as "A&amp;B". Other reserved
                    // characters such as "<" are passed through unchanged.
                    requestString = "<Query><Key><Customer>" + customer.Key.Replace("&", "&amp;") + "</Customer></Key></Query>";
                    returnResult = query.Query(userId, "ARSQRY", requestString);
                    // Every colon in the reply is stripped before parsing. A prefixed name like
                    // a:b becomes ab, and colons inside text values are lost as well, so a value
                    // "10:30" arrives as "1030".
                    returnResult = returnResult.Replace(":", "");
                    Trace.WriteLine(">>>>>>>>>>>>>>>>>>>>>>>>>> Trying to parse XML");
                    Trace.WriteLine(returnResult);
                    // The parsed root is expected to hold a Header child; all of the fields below
                    // are read from that one element.
                    var parsedXml = XElement.Parse(returnResult);
                    Trace.WriteLine(">>>>>>>>>>>>>>>>>>>>>>>>>> Finished parsing XML");
                    Trace.WriteLine(parsedXml);
                    // Post-increment, so the trace shows 0 for the first customer that parses, 1
                    // for the next, and so on.
                    Trace.WriteLine(debtordetailscount++);
                    returnResult = "";
                    //find customerHold element
                    string customerHold = parsedXml.Element("Header").Element("CustomerOnHold").Value;

                    //find Area element
                    string area = parsedXml.Element("Header").Element("Area").Value;

                    //CreditStatus
                    string creditStatus = parsedXml.Element("Header").Element("CreditStatus").Value;
                    //InvoiceCount 
                    string invCount = parsedXml.Element("Header").Element("InvoiceCount").Value;
                    //TaxStatus
                    string taxStatus = parsedXml.Element("Header").Element("TaxStatus").Value;
                    //DateLastSale
                    string dateLastSale = parsedXml.Element("Header").Element("DateLastSale").Value;
                    //DateLastPay 
                    string dateLastpay = parsedXml.Element("Header").Element("DateLastPay").Value;
                    //OutstOrdVal 
                    string outstOrdVal = parsedXml.Element("Header").Element("OutstOrdVal").Value;
                    //NumOutstOrd 
                    string numOutstOrd = parsedXml.Element("Header").Element("NumOutstOrd").Value;
                    //AddTelephone 
                    string addTelephone = parsedXml.Element("Header").Element("AddTelephone").Value;
                    //Fax 
                    string fax = parsedXml.Element("Header").Element("Fax").Value;
                    //SpecialInstrs 
                    string specialInstrs = parsedXml.Element("Header").Element("SpecialInstrs").Value;
                    //BackOrdReqd 
                    string backOrdReqd = parsedXml.Element("Header").Element("BackOrdReqd").Value;
                    //DateCustAdded 

                    string dateCustAdded = parsedXml.Element("Header").Element("DateCustAdded").Value;

                    //Email 
                    string email = parsedXml.Element("Header").Element("Email").Value;

                    // This is the same element object held in the dictionary, so the Add calls
                    // below change the dictionary entry itself.
                    XElement custXml = customer.Value;

                    // CustomerListHeader is known to exist here because GetCustomerCodeList read
                    // the dictionary key from it. The new fields are appended after its existing
                    // children in the order written.
                    custXml.Element("CustomerListHeader").Add(new XElement("CustomerOnHold", customerHold));
                    custXml.Element("CustomerListHeader").Add(new XElement("Area", area));
                    custXml.Element("CustomerListHeader").Add(new XElement("CreditStatus", creditStatus));
                    custXml.Element("CustomerListHeader").Add(new XElement("InvoiceCount", invCount));
                    custXml.Element("CustomerListHeader").Add(new XElement("TaxStatus", taxStatus));
                    custXml.Element("CustomerListHeader").Add(new XElement("DateLastSale", dateLastSale));
                    custXml.Element("CustomerListHeader").Add(new XElement("DateLastPay", dateLastpay));
                    custXml.Element("CustomerListHeader").Add(new XElement("OutstOrdVal", outstOrdVal));
                    custXml.Element("CustomerListHeader").Add(new XElement("NumOutstOrd", numOutstOrd));
                    custXml.Element("CustomerListHeader").Add(new XElement("AddTelephone", addTelephone));
                    custXml.Element("CustomerListHeader").Add(new XElement("Fax", fax));
                    custXml.Element("CustomerListHeader").Add(new XElement("SpecialInstrs", specialInstrs));
                    custXml.Element("CustomerListHeader").Add(new XElement("BackOrdReqd", backOrdReqd));
                    custXml.Element("CustomerListHeader").Add(new XElement("DateCustAdded", dateCustAdded));
                    custXml.Element("CustomerListHeader").Add(new XElement("Email", email));

                    Trace.Write(custXml);
                    Trace.WriteLine("Added additional Customer Details from ARSQRY");
                    // custXml still has the ARSQ08 root as its parent, so LINQ to XML adds a copy
                    // to result. Later changes to the dictionary entry would not show up in the
                    // returned document.
                    result.Add(custXml);
                }
                catch
                {
                    Console.WriteLine("Something went wrong while adding details to this customer" + customer.Key);
                    // This holds the colon-stripped reply only when XElement.Parse failed. After a
                    // successful parse it was reset to empty, so a missing-field failure traces an
                    // empty line.
                    Trace.WriteLine(returnResult);
                }
            }
            Console.WriteLine("Added additional Customer Details from ARSQRY ");
            Trace.WriteLine(result);

            // Logoff runs only after the loop finishes. An exception from the ARSQ08 query or from
            // GetCustomerCodeList leaves this line unreached.
            utilities.Logoff(userId);
            var xDoc = new XDocument(result);
            return xDoc;
        } //End RequestDebtorsData
        public Dictionary<string, XElement> GetCustomerCodeList(string inputString)
        {
            // This turns the sequence "&amp;& " back into "&amp; " before parsing. XElement.Parse
            // rejects an ampersand that does not start an entity, so without this step one such
            // customer name fails the whole list.
            inputString = inputString.Replace("&amp;& ", "&amp; ");
            // Only direct Customer children of the reply root are read. Customer elements nested
            // deeper are ignored.
            var parsedSpssDoc = XElement.Parse(inputString);
            // The key is CustomerListHeader/Customer and the value is the whole Customer element.
            // If two entries share a code, ToDictionary throws ArgumentException. If an entry
            // lacks the header or the code, the lookup throws NullReferenceException and no
            // dictionary is returned.
            var dict = parsedSpssDoc.Elements("Customer").ToDictionary(x => x.Element("CustomerListHeader").Element("Customer").Value, x => x);
            return dict;
        }

        /// <summary>
        /// Makes a request to syspro, from the Sales Order Query Object (SORQSO) for the number of days specified. Retruns an XDocument of the data
        /// </summary>
        public XDocument RequestSalesData(int days)
        {
            string returnResult;
            string requestString = "<Query/>";
            var utilities = new Utilities();
            Trace.WriteLine("Logging on to Syspro");
            var sysproInstance = Instance.EncoreInstance_0;
            switch (ServiceConfiguration.TerminalNumber)
            {
                case "0":
                    sysproInstance = Instance.EncoreInstance_0;
                    break;
                case "1":
                    sysproInstance = Instance.EncoreInstance_1;
                    break;
                case "2":
                    sysproInstance = Instance.EncoreInstance_2;
                    break;
                case "3":
                    sysproInstance = Instance.EncoreInstance_3;
                    break;
                case "4":
                    sysproInstance = Instance.EncoreInstance_4;
                    break;
                case "5":
                    sysproInstance = Instance.EncoreInstance_5;
                    break;
                case "6":
                    sysproInstance = Instance.EncoreInstance_6;
                    break;
                case "7":
                    sysproInstance = Instance.EncoreInstance_7;
                    break;
                case "8":
                    sysproInstance = Instance.EncoreInstance_8;
                    break;
                case "9":
                    sysproInstance = Instance.EncoreInstance_9;
                    break;
            } //end switch

            var userId = utilities.Logon(ServiceConfiguration.UserNumber, ServiceConfiguration.UserPassword, ServiceConfiguration.CompanyNumber, ServiceConfiguration.CompanyPassword, Language.ENGLISH, LogDetail.ldNoDebug, sysproInstance, "");
            Trace.WriteLine("Requesting Data");
            var query = new Query();
            // The unfiltered SORQSO list is fetched first. The day filter is applied on this side
            // afterwards.
            returnResult = query.Query(userId, "SORQSO", requestString);



            Trace.WriteLine(returnResult);
            var soDict = GetSalesOrderList(returnResult);
            // The cutoff is the local time now, minus days. With days = 7 at 10:00, the cutoff is
            // 10:00 seven days earlier. An order whose OrderDate parses to midnight of that day
            // fails the strict test below, while the next day's orders pass. With days = 0 only
            // orders dated after the present moment remain.
            var testDate = DateTime.Now.AddDays(-days);

            // Keeps only orders dated strictly after the cutoff. Each kept order costs one SORQRY
            // call below.
            var filteredSalesOrder = soDict.Where(i => i.Value > testDate).ToDictionary(i => i.Key, i => i.Value);

            var soResult = XElement.Parse("<SOListLineItems/>");
            foreach (var i in filteredSalesOrder)
            {
                // One SORQRY detail request is made per kept sales order, all within the same
                // logon session.
                requestString = "<Query><Key><SalesOrder>" + i.Key + "</SalesOrder></Key></Query>";
                returnResult = query.Query(userId, "SORQRY", requestString);
                returnResult.Replace(":", "");
                // The root of each SORQRY reply must directly hold Customer, SalesOrder,
                // CustomerPoNumber, DateLastInvPrt and ShippingInstrs. There is no try block here,
                // so one missing element or an unparsable reply aborts the whole method before
                // Logoff.
                var parsedSO = XElement.Parse(returnResult);
                Trace.WriteLine("This is a test");
                var customer = parsedSO.Element("Customer").Value;
                var salesOrderNo = parsedSO.Element("SalesOrder").Value;
                var customerPoNo = parsedSO.Element("CustomerPoNumber").Value;
                string dateLastInvoice = parsedSO.Element("DateLastInvPrt").Value;
                Trace.WriteLine("This is a test2" + customer);
                var shipInstructions = parsedSO.Element("ShippingInstrs").Value;
                // Only lines that contain a Merchandise child produce output; other line kinds are
                // skipped. An order with three lines, two of them Merchandise, yields two SaleItem
                // elements that repeat the same header values.
                foreach (XElement salesOrderLine in parsedSO.Elements("SalesOrderLine"))
                {
                    if (salesOrderLine.Elements("Merchandise").Any())
                    {

                        var merchandise = salesOrderLine.Element("Merchandise");
                        var productCode = merchandise.Element("MStockCode").Value;
                        var quantity = merchandise.Element("MOrderQty").Value;
                        var lineValue = merchandise.Element("OrderLineValue").Value;
                        var soLine = merchandise.Element("SalesOrderInitLine").Value;
                        var shipDate = merchandise.Element("MLineShipDate").Value;

                        Trace.WriteLine("This is a test2");
                        // The Date element carries DateLastInvPrt read above, not the OrderDate
                        // that the filter used.
                        soResult.Add(
                            new XElement("SaleItem",
                            new XElement("Customer", customer),
                            new XElement("SalesOrder", salesOrderNo),
                            new XElement("Date", dateLastInvoice),
                            new XElement("SalesOrderLine", soLine),
                            new XElement("ShipDate", shipDate),
                            new XElement("ShippingInstrs", shipInstructions),
                            new XElement("CustomerPoNumber", customerPoNo),
                            new XElement("Product", productCode),
                            new XElement("Quantity", quantity),
                            new XElement("Value", lineValue)
                            )
                        );
                    }

                }

            }
            Trace.WriteLine(soResult);
            utilities.Logoff(userId);
            var xmlResult = new XDocument(soResult);
            return xmlResult;
        }
        public Dictionary<string, DateTime> GetSalesOrderList(string inputString)
        {
            // The reply is expected to list SalesOrderItem elements directly under its root.
            var parsedSpssDoc = XElement.Parse(inputString);
            // DateTime.Parse uses the current culture, so the same OrderDate text can parse to
            // different dates or throw FormatException on machines with different regional
            // settings. A duplicated order number makes ToDictionary throw ArgumentException.
            var dict = parsedSpssDoc.Elements("SalesOrderItem").ToDictionary(x => x.Element("SalesOrder").Value, x => DateTime.Parse(x.Element("OrderDate").Value));
            return dict;
        }


        /// <summary>
        /// Posts the given sales order XML to Syspro (SORTOI) and returns the response.
        /// </summary>
        public string SubmitSalesOrderXML(string orderXMLString, string parameters)
        {

            string returnData;
            var utilities = new Utilities();
            Trace.WriteLine("Logging on to Syspro");
            var sysproInstance = Instance.EncoreInstance_0;
            switch (ServiceConfiguration.TerminalNumber)
            {
                case "0":
                    sysproInstance = Instance.EncoreInstance_0;
                    break;
                case "1":
                    sysproInstance = Instance.EncoreInstance_1;
                    break;
                case "2":
                    sysproInstance = Instance.EncoreInstance_2;
                    break;
                case "3":
                    sysproInstance = Instance.EncoreInstance_3;
                    break;
                case "4":
                    sysproInstance = Instance.EncoreInstance_4;
                    break;
                case "5":
                    sysproInstance = Instance.EncoreInstance_5;
                    break;
                case "6":
                    sysproInstance = Instance.EncoreInstance_6;
                    break;
                case "7":
                    sysproInstance = Instance.EncoreInstance_7;
                    break;
                case "8":
                    sysproInstance = Instance.EncoreInstance_8;
                    break;
                case "9":
                    sysproInstance = Instance.EncoreInstance_9;
                    break;
            } //end switch

            var userId = utilities.Logon(ServiceConfiguration.UserNumber, ServiceConfiguration.UserPassword, ServiceConfiguration.CompanyNumber, ServiceConfiguration.CompanyPassword, Language.ENGLISH, LogDetail.ldNoDebug, sysproInstance, "");
            
            Trace.WriteLine("Submiting Sales Data");
            var transactions = new Transaction();
            // The caller's XML and parameters go to SORTOI unchanged; nothing here checks them
            // first.
            returnData = transactions.Post(userId, "SORTOI", parameters, orderXMLString);
            // The session is closed before the reply is examined, so a parse failure or the thrown
            // SysproAPIException below leaves no session open. An exception from Post skips this
            // line.
            utilities.Logoff(userId);

            Trace.WriteLine(returnData);
            var validationStatus = XDocument.Parse(returnData);

            string result = null;
            // If any of the three elements is missing, the lookup throws and the catch treats the
            // posting as a success.
            try
            {
                result = validationStatus.Element("SalesOrders").Element("ValidationStatus").Element("Status").Value.ToString();
            }
            catch
            {
                result = "Success";
            }

            bool success = true;
            // Only the exact text "Failed" counts as failure. "failed" or any other status, such
            // as a warning, returns the reply normally.
            if (result == "Failed")
            {
                success = false;
            }
            if (!success)
            {
                // The exception carries the whole reply so the caller can inspect the individual
                // validation messages.
                throw new SysproAPIException(1, returnData);
            }
            // The raw reply string is returned, not the parsed document.
            return returnData;

        } //End SubmitSalesOrderXML
        /// <summary>
        /// Builds the order XML from table rows, posts it to SORTOI and returns nothing. Success
        /// means no exception was thrown; a status of "Failed" throws SysproAPIException carrying
        /// the reply.
        /// </summary>
        public void SubmitSalesOrder(IEnumerable<ITableRow> lineItems, string parameters)
        {

            string returnData;
            var utilities = new Utilities();
            Trace.WriteLine("Logging on to Syspro");
            var sysproInstance = Instance.EncoreInstance_0;
            switch (ServiceConfiguration.TerminalNumber)
            {
                case "0":
                    sysproInstance = Instance.EncoreInstance_0;
                    break;
                case "1":
                    sysproInstance = Instance.EncoreInstance_1;
                    break;
                case "2":
                    sysproInstance = Instance.EncoreInstance_2;
                    break;
                case "3":
                    sysproInstance = Instance.EncoreInstance_3;
                    break;
                case "4":
                    sysproInstance = Instance.EncoreInstance_4;
                    break;
                case "5":
                    sysproInstance = Instance.EncoreInstance_5;
                    break;
                case "6":
                    sysproInstance = Instance.EncoreInstance_6;
                    break;
                case "7":
                    sysproInstance = Instance.EncoreInstance_7;
                    break;
                case "8":
                    sysproInstance = Instance.EncoreInstance_8;
                    break;
                case "9":
                    sysproInstance = Instance.EncoreInstance_9;
                    break;
            } //end switch
            var userId = utilities.Logon(ServiceConfiguration.UserNumber, ServiceConfiguration.UserPassword, ServiceConfiguration.CompanyNumber, ServiceConfiguration.CompanyPassword, Language.ENGLISH, LogDetail.ldNoDebug, sysproInstance, "");

            // GetOrderElements always returns a list of exactly one element, so Single takes it.
            // ToString gives the indented XML text. The rows are converted after Logon, so a cast
            // failure on a row throws before the Logoff below.
            var requestString = GetOrderElements(lineItems).Single().ToString();

            Trace.WriteLine("messageXML built");
            

            Trace.WriteLine("Submiting Sales Data");
            var transactions = new Transaction();
            returnData = transactions.Post(userId, "SORTOI", parameters, requestString);
            utilities.Logoff(userId);

            Trace.WriteLine(returnData);
            var validationStatus = XDocument.Parse(returnData);
            


            bool success = true;
            try
            {
                // The status is looked for at SalesOrders/ValidationStatus/Status, as in
                // SubmitSalesOrderXML. When it is absent, the lookup throws and the order is
                // reported as processed.
                if((validationStatus.Element("SalesOrders").Element("ValidationStatus").Element("Status").Value.ToString() == "Failed"))
                {
                    success = false;
                }
            }
            catch
            {
                // A missing status path is logged as a successful order, matching how
                // SubmitSalesOrderXML treats the same case.
                success = true;
                Trace.WriteLine("Order Successfully processed");
            }
            if (!success)
            {
                throw new SysproAPIException(1, returnData);
            }

        } //End SubmitSalesOrder
        //creates elements based on salesorder and salesorderdetailline tables
        private static IEnumerable<XElement> GetOrderElements(IEnumerable<ITableRow> lineItems)
        {

            // Always ends up with exactly one SalesOrder element, which SubmitSalesOrder relies on
            // when it calls Single.
            var result = new List<XElement>();

            // Keys run from 1 up to the row count in row order. Each value is the six-entry list
            // built per row below.
            var itemsInfo = new Dictionary<int, IList<string>>();

            // The order-level values are overwritten by every row, so the header uses the last
            // row's values. If three rows carried different customer codes, the third one would be
            // sent. The PO number stays null only when no row was read.
            int? customerPoNumber = null;
            string orderDate = null;
            string customerNumber = null;
            string salesOrderNo = null;
            double orderTotal = 0.00;
            int lineCount = 0;
            var pricesIncVAT = ServiceConfiguration.PricesIncludeVAT;

            double runningTotal = 0;

            // Order info
            Trace.WriteLine("Starting the processing of the order");
            foreach (var row in lineItems)
            {
                lineCount++;
                //OnlineOrderNumber
                customerPoNumber = (int)(double)row[0];
                //OrderDate
                try
                {
                    // A boxed DateTime takes this path. Any other cell content throws here and
                    // falls through to the string parse below.
                    orderDate = ((DateTime)row[1]).ToString("yyyy-MM-dd");
                }
                catch
                {
                    // Slashes are turned into dashes, and ParseExact then requires year-month-day
                    // order and throws otherwise. A null cell fails both paths, because Replace on
                    // null throws outside the try.
                    orderDate = (string)row[1];
                    orderDate = orderDate.Replace("/", "-");
                    orderDate = DateTime.ParseExact(orderDate, "yyyy-MM-dd",
                                   System.Globalization.CultureInfo.InvariantCulture).ToString("yyyy-MM-dd");
                }
                //CustomerCode 
                customerNumber = (string)row[2];
                //salesorderno
                salesOrderNo = (string)row[4];
                //Warehouse
                string warehouse = (string)row[6];
                //Discount
                double discount = (double)row[7];
                //ProductCode
                string productCode = (string)row[8];
                //Quantity
                double quantity = (double)row[10];
                string unit = (string)row[11];
                // A null unit price cell counts as 0. A non-null cell must hold a boxed double.
                double unitPrice = row[12] != null ? (double)row[12] : 0;
                // The line value is quantity times unit price, for example 3 × 12.5 = 37.5. A null
                // price gives 0.
                double lineValue = quantity * unitPrice;
                runningTotal += lineValue;
                List<string> sysLineItems = new List<string>();
                sysLineItems.Add(productCode);
                // Convert.ToString on a double uses the current culture, so under a comma-decimal
                // culture 12.5 becomes "12,5" in the XML.
                sysLineItems.Add(Convert.ToString(quantity));
                sysLineItems.Add(Convert.ToString(unitPrice));
                sysLineItems.Add(Convert.ToString(lineValue));
                // GetItemElements reads this list by position. The order product, quantity, price,
                // line value, warehouse, unit must stay in step with its indexes 0 to 5.
                sysLineItems.Add(warehouse);
                sysLineItems.Add(unit);

                // lineCount starts at 1 after the increment, so the first row is stored under key
                // 1.
                itemsInfo[lineCount] = sysLineItems;
            }
            Trace.WriteLine("Received all the data");
            string vatAmount = Convert.ToString(runningTotal / 100);

            XElement xml;
            // A null int? converts to an empty string, so this branch is taken only when lineItems
            // was empty. The header then has empty Customer, OrderDate and SalesOrder elements and
            // OrderDetails has no lines.
            if (customerPoNumber.ToString() == "")
            {
                // The nested Orders inside Orders is the element shape sent to SORTOI. Both
                // branches must keep it identical apart from CustomerPoNumber.
                xml = new XElement("SalesOrder",
                    new XElement("Orders", new XElement("Orders",
                        new XElement("OrderHeader",
                        new XElement("Customer", customerNumber),
                        new XElement("OrderDate", orderDate),
                        new XElement("SalesOrder", salesOrderNo)
                                                                ),
                        new XElement("OrderDetails", GetItemElements(itemsInfo))
                )
                )
                );

            }
            else
            {
                xml = new XElement("SalesOrder",
                        new XElement("Orders", new XElement("Orders",
                        new XElement("OrderHeader",
                        new XElement("CustomerPoNumber", "SKY_" + customerPoNumber.ToString()),
                        new XElement("Customer", customerNumber),
                        new XElement("OrderDate", orderDate),
                        new XElement("SalesOrder", salesOrderNo)
                                                                ),
                        new XElement("OrderDetails", GetItemElements(itemsInfo))
                )
                )
                );
            }
            Trace.WriteLine("Converted to xml");

            result.Add(xml);
            return result;
        } //End GetOrderElements

        /// <summary>
        /// Produces one StockLine per dictionary entry, in the order the keys are enumerated.
        /// </summary>
        private static IEnumerable<XElement> GetItemElements(IDictionary<int,IList<string>> itemsInfo)
        {
            var result = new List<XElement>();
            var pricesIncVAT = ServiceConfiguration.PricesIncludeVAT;

            int lineCount = 0;
            foreach (var l in itemsInfo.Keys)
            {
                // CustomerPoLine comes from this counter and not from the dictionary key, so the
                // lines are numbered 1, 2, 3 in enumeration order whatever the keys are.
                lineCount++;
                var itemInfo = itemsInfo[l];

                // PriceUom and OrderUom both come from the row's unit, so price and quantity are
                // always stated in the same unit. Index 3, the line value, is not sent.
                var xml = new XElement("StockLine",
                    new XElement("CustomerPoLine", lineCount.ToString()),
                    new XElement("StockCode", itemInfo[0]),
                    new XElement("Warehouse", itemInfo[4]),
                    new XElement("OrderQty", itemInfo[1]),
                    new XElement("Price", itemInfo[2]),
                    new XElement("PriceUom", itemInfo[5]),
                    new XElement("OrderUom", itemInfo[5])
                    );


                result.Add(xml);
            }

            return result;
        } //End GetItemElements
    } //End 



} //End API
