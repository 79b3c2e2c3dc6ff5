/*
 * Exposes the service's settings as static properties. Each property calls
 * ConfigurationHelper.GetRequired with its key and type on every access and keeps no value of its
 * own. ScheduledTimes turns a comma-separated list into ScheduledEventTime objects. Each entry in
 * that list is either a bare time or an operation name and a time joined by '@'.
 */
using LorraRex.Core.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorraRex.Reptile.Integration.IQRetail
{
    internal class ServiceConfiguration : LorraRex.Core.Service.ServiceConfiguration
    {
        public static string ERPType{ get { return ConfigurationHelper.GetRequired<string>("ERPType"); } }
        public static string CompanyNumber{ get { return ConfigurationHelper.GetRequired<string>("CompanyNumber"); } }
        public static string CompanyPassword{ get { return ConfigurationHelper.GetRequired<string>("CompanyPassword"); } }
        public static string TerminalNumber { get { return ConfigurationHelper.GetRequired<string>("TerminalNumber"); } }
        public static string DefaultCashierNumber { get { return ConfigurationHelper.GetRequired<string>("DefaultCashierNumber"); } }
        public static string IntegrationEXE { get { return ConfigurationHelper.GetRequired<string>("IntegrationEXE"); } }
        public static string ERPInstallPath {get {return ConfigurationHelper.GetRequired<string>("ERPInstallPath");}}
        public static string OtherService {get {return ConfigurationHelper.GetRequired<string>("OtherService");}}
        public static string TestFile{get { return ConfigurationHelper.GetRequired<string>("TestFile"); }}
        public static string UserNumber{get { return ConfigurationHelper.GetRequired<string>("UserNumber"); }}
        public static string UserPassword{get { return ConfigurationHelper.GetRequired<string>("UserPassword"); }}
        public static string UserPassphrase{get { return ConfigurationHelper.GetRequired<string>("UserPassphrase"); }}
        public static string DropboxFolder { get { return ConfigurationHelper.GetRequired<string>("DropboxFolder"); } }
        public static string Currency { get { return ConfigurationHelper.GetRequired<string>("Currency"); } }
        public static int SysproSalesOrderDays { get { return ConfigurationHelper.GetRequired<int>("SysproSalesOrderDays"); } }
        public static int IQInvoiceDays { get { return ConfigurationHelper.GetRequired<int>("IQInvoiceDays"); } }
        public static int PalladiumSalesOrderDays { get { return ConfigurationHelper.GetRequired<int>("PalladiumSalesOrderDays"); } }
        public static bool PricesIncludeVAT{ get { return ConfigurationHelper.GetRequired<bool>("PricesIncludeVAT"); } }
        public static bool PopulateAllWarehouses { get { return ConfigurationHelper.GetRequired<bool>("PopulateAllWarehouses"); } }
        public static bool OverrideNegativeStock { get { return ConfigurationHelper.GetRequired<bool>("OverrideNegativeStock"); } }
        public static bool OverrideAccountOnHold { get { return ConfigurationHelper.GetRequired<bool>("OverrideAccountOnHold"); } }
        public static bool OverrideStockOnHold { get { return ConfigurationHelper.GetRequired<bool>("OverrideStockOnHold"); } }
        public static bool UseServerRepIDForOrders { get { return ConfigurationHelper.GetRequired<bool>("UseServerRepIDForOrders"); } }
        public static bool RepairService { get { return ConfigurationHelper.GetRequired<bool>("RepairService"); } }
        public static bool UseXMLforOrders { get { return ConfigurationHelper.GetRequired<bool>("UseXMLforOrders"); } }
        public static bool UseDropboxAlternative { get { return ConfigurationHelper.GetRequired<bool>("UseDropboxAlternative"); } }
        public static bool UseIQDiscountPercentage { get { return ConfigurationHelper.GetRequired<bool>("UseIQDiscountPercentage"); } }
        public static bool OverrideIQDeliveryAddress { get { return ConfigurationHelper.GetRequired<bool>("OverrideIQDeliveryAddress"); } }
        public static string OrderIntegrationType { get { return ConfigurationHelper.GetRequired<string>("OrderIntegrationType"); } }

        public static string SQLQueriesFile { get { return ConfigurationHelper.GetRequired<string>("SQLQueriesFile"); } }

        public static IEnumerable<ScheduledEventTime> ScheduledTimes
        {
            get
            {
                // The raw setting is read again on every access of ScheduledTimes, and no parsed
                // entries are stored.
                var scheduleString = ConfigurationHelper.GetRequired<string>("ScheduledTimes");

                // Select is lazy, so entries are parsed only when the caller enumerates the
                // sequence, once per enumeration, and a bad entry throws in the caller's loop. For
                // example, "06:00,orders@13:30" yields 06:00 with filter "*" and 13:30 with filter
                // "orders". An empty entry, as from a trailing comma, reaches TimeSpan.Parse as ""
                // and throws.
                return scheduleString.Split(',').Select(scheduleEntry =>
                {
                    // Only the first two parts are used: "x@06:00@y" gives filter "x" and time
                    // 06:00, and "y" is ignored.
                    var splitEntry = scheduleEntry.Split('@');

                    // Whitespace around times is passed to TimeSpan.Parse, which tolerates leading
                    // and trailing spaces; an invalid time throws during enumeration. The
                    // operation name is trimmed, so "06:00, orders@13:30" matches "orders".
                    if (splitEntry.Length == 1)
                    {
                        // A bare time gets the "*" filter, so MatchesFilter accepts every
                        // operation for it.
                        return new ScheduledEventTime(TimeSpan.Parse(splitEntry[0]), "*");
                    }

                    // An empty name before '@', as in "@06:00", becomes an empty filter, and
                    // MatchesFilter accepts only an empty operation name for it.
                    return new ScheduledEventTime(TimeSpan.Parse(splitEntry[1]), splitEntry[0].Trim());
                });
            }
        }
    }
}
