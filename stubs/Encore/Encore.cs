// Stand-in for the Syspro e.net business objects (Encore.Utilities, Encore.Query,
// Encore.Transaction), which are COM objects of the Syspro install and are not on this machine.
// The interfaces are declared the way embedded interop types are, with managed coclasses behind
// them that answer from files: the folder ENCORE_DATA (the start script defaults it to
// stubs/Encore/data) holds one subfolder per company number.
namespace Encore
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Xml.Linq;

    [ComImport, Guid("6C4A42E5-3E8B-4B4E-9A55-0A5F0D7C1A01"), CoClass(typeof(UtilitiesClass))]
    public interface Utilities
    {
        string Logon(string operatorCode, string operatorPassword, string companyId, string companyPassword, Language language, LogDetail logLevel, Instance instance, string xmlIn);
        void Logoff(string userId);
    }

    [ComImport, Guid("6C4A42E5-3E8B-4B4E-9A55-0A5F0D7C1A02"), CoClass(typeof(QueryClass))]
    public interface Query
    {
        string Query(string userId, string businessObject, string xmlIn);
    }

    [ComImport, Guid("6C4A42E5-3E8B-4B4E-9A55-0A5F0D7C1A03"), CoClass(typeof(TransactionClass))]
    public interface Transaction
    {
        string Post(string userId, string businessObject, string xmlParameters, string xmlIn);
    }

    /// <summary>
    /// Logon checks the company and hands out a session id; the other objects need a live one.
    /// </summary>
    public class UtilitiesClass : Utilities
    {
        internal static readonly Dictionary<string, string> Sessions = new Dictionary<string, string>();

        public string Logon(string operatorCode, string operatorPassword, string companyId, string companyPassword, Language language, LogDetail logLevel, Instance instance, string xmlIn)
        {
            if (string.IsNullOrEmpty(companyId) || !Directory.Exists(CompanyFolder(companyId)))
                throw new COMException("e.net exception: Company '" + companyId + "' is not a valid company");
            var userId = Guid.NewGuid().ToString("N").ToUpperInvariant();
            lock (Sessions)
                Sessions[userId] = companyId;
            return userId;
        }

        public void Logoff(string userId)
        {
            lock (Sessions)
                Sessions.Remove(userId);
        }

        internal static string CompanyFolder(string companyId)
        {
            var root = Environment.GetEnvironmentVariable("ENCORE_DATA");
            return Path.Combine(string.IsNullOrEmpty(root) ? "." : root, companyId);
        }

        internal static string SessionFolder(string userId)
        {
            lock (Sessions)
            {
                if (userId == null || !Sessions.ContainsKey(userId))
                    throw new COMException("e.net exception: Invalid UserId, or user not logged in");
                return CompanyFolder(Sessions[userId]);
            }
        }
    }

    /// <summary>
    /// Answers the stored document of the business object, or for a query with a Key, the one
    /// stored under that key (ARSQRY/&lt;customer&gt;.xml, SORQRY/&lt;sales order&gt;.xml).
    /// </summary>
    public class QueryClass : Query
    {
        public string Query(string userId, string businessObject, string xmlIn)
        {
            var folder = UtilitiesClass.SessionFolder(userId);
            var key = XElement.Parse(xmlIn).Element("Key");
            var file = key != null
                ? Path.Combine(folder, businessObject, key.Elements().First().Value.Trim() + ".xml")
                : Path.Combine(folder, businessObject + ".xml");
            if (!File.Exists(file))
                throw new COMException("e.net exception: " + businessObject + " - no record found for " + (key != null ? key.Value : "query"));
            return File.ReadAllText(file);
        }
    }

    /// <summary>
    /// Stores each posted document under Posted/ and validates a sales order's customer against
    /// the stored ARSQ08 list.
    /// </summary>
    public class TransactionClass : Transaction
    {
        public string Post(string userId, string businessObject, string xmlParameters, string xmlIn)
        {
            var folder = UtilitiesClass.SessionFolder(userId);
            var posted = Directory.CreateDirectory(Path.Combine(folder, "Posted"));
            var number = posted.GetFiles(businessObject + "-*.xml").Length + 1;
            File.WriteAllText(Path.Combine(posted.FullName, businessObject + "-" + number + ".xml"), xmlIn);

            var customers = XElement.Parse(File.ReadAllText(Path.Combine(folder, "ARSQ08.xml")).Replace("&amp;& ", "&amp; "))
                .Descendants("CustomerListHeader").Select(h => (string)h.Element("Customer"));
            var customer = XElement.Parse(xmlIn).Descendants("Customer").Select(c => c.Value.Trim()).FirstOrDefault();
            var valid = customer != null && customers.Contains(customer);
            return new XElement("SalesOrders",
                new XElement("ValidationStatus",
                    new XElement("Status", valid ? "Successful" : "Failed"),
                    valid ? null : new XElement("Message", "Customer '" + customer + "' not on file"))).ToString();
        }
    }
}
