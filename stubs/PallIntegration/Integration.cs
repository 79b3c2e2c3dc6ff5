// Stand-in for Palladium's integration assembly (PallIntegration.dll of a Palladium install),
// which is not on this machine. It answers from files: the folder PALLADIUM_DATA (the start
// script defaults it to stubs/PallIntegration/data) holds one subfolder per company number, with
// customers.xml, inventoryItems.xml, salesOrders.xml, salesInvoices.xml and salesReps.xml; processed documents
// are stored under Processed/.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace PalladiumSoftware.Integration
{
    public class Enquiries
    {
        public string GetCustomers(string company)
        {
            return GetCustomers(company, null);
        }

        /// <summary>
        /// The filter's customer number, when it names one, keeps only that customer.
        /// </summary>
        public string GetCustomers(string company, string filterXml)
        {
            return Filter(company, "customers.xml", filterXml, "customer", "number");
        }

        public string GetInventoryItems(string company)
        {
            return GetInventoryItems(company, null);
        }

        public string GetInventoryItems(string company, string filterXml)
        {
            return Filter(company, "inventoryItems.xml", filterXml, "inventoryItem", "partNumber");
        }

        public string GetSalesReps(string company)
        {
            return Company.Load(company, "salesReps.xml").ToString();
        }

        public string GetSalesOrders(string company, DateTime fromDate, DateTime toDate)
        {
            return InDateRange(company, "salesOrders.xml", fromDate, toDate);
        }

        public string GetSalesInvoices(string company, DateTime fromDate, DateTime toDate)
        {
            return InDateRange(company, "salesInvoices.xml", fromDate, toDate);
        }

        private static string Filter(string company, string fileName, string filterXml, string recordName, string keyName)
        {
            var document = Company.Load(company, fileName);
            var key = filterXml == null ? null : (string)XElement.Parse(filterXml).Descendants(keyName).FirstOrDefault();
            if (key == null)
                return document.ToString();

            var records = document.Elements(recordName).Where(r => (string)r.Element(keyName) == key).ToList();
            var result = new XElement(document.Name, new XAttribute("total", records.Count), records);
            // An empty answer keeps its end tag, as the integration's own replies do.
            return records.Count == 0 ? result.ToString().Replace(" />", "></" + document.Name + ">") : result.ToString();
        }

        private static string InDateRange(string company, string fileName, DateTime fromDate, DateTime toDate)
        {
            var document = Company.Load(company, fileName);
            var documents = document.Elements().Where(d =>
            {
                var date = DateTime.Parse((string)d.Element("docDate"), CultureInfo.InvariantCulture);
                return date >= fromDate && date <= toDate;
            }).ToList();
            return new XElement(document.Name, new XAttribute("total", documents.Count), documents).ToString();
        }
    }

    /// <summary>
    /// Stores each document it is given and answers with an empty errorMessage, or with the
    /// error when the document's customer is not on file.
    /// </summary>
    public class Documents
    {
        public string ProcessSalesOrders(string company, string xml) { return Process(company, "SalesOrder", xml); }
        public string ProcessSalesInvoices(string company, string xml) { return Process(company, "SalesInvoice", xml); }
        public string ProcessSalesQuotes(string company, string xml) { return Process(company, "SalesQuote", xml); }
        public string ProcessSalesFHQuotes(string company, string xml) { return Process(company, "SalesFHQuote", xml); }
        public string ProcessCreditNotes(string company, string xml) { return Process(company, "CreditNote", xml); }

        private static string Process(string company, string kind, string xml)
        {
            var customers = Company.Load(company, "customers.xml").Elements("customer").Select(c => (string)c.Element("number")).ToList();
            var processed = Directory.CreateDirectory(Path.Combine(Company.Folder(company), "Processed"));
            var results = new XElement("results");
            foreach (var document in XElement.Parse(xml).DescendantsAndSelf("document"))
            {
                var customer = (string)document.Element("custNumber");
                var error = customers.Contains(customer) ? "" : "Customer " + customer + " does not exist";
                if (error == "")
                {
                    var number = processed.GetFiles(kind + "-*.xml").Length + 1;
                    document.Save(Path.Combine(processed.FullName, kind + "-" + number + ".xml"));
                }
                results.Add(new XElement("result", new XElement("docNo", (string)document.Element("docNo")), new XElement("errorMessage", error)));
            }
            return results.ToString(SaveOptions.DisableFormatting).Replace("<errorMessage />", "<errorMessage></errorMessage>");
        }
    }

    internal static class Company
    {
        internal static string Folder(string company)
        {
            var root = Environment.GetEnvironmentVariable("PALLADIUM_DATA");
            var folder = Path.Combine(string.IsNullOrEmpty(root) ? "." : root, company ?? "");
            if (string.IsNullOrEmpty(company) || !Directory.Exists(folder))
                throw new InvalidOperationException("Company " + company + " could not be opened");
            return folder;
        }

        internal static XElement Load(string company, string fileName)
        {
            return XElement.Load(Path.Combine(Folder(company), fileName));
        }
    }
}
