/*
 * Runs scheduled Syspro data exchanges. GetSchedules builds one schedule for each key in
 * Operations, and when the scheduler calls DoAction with a key, the matching method runs inside
 * DoSafeAction. Export methods fetch XML through a lazily created SysproAPI, pick out the record
 * elements and write them as an .xlsx file in the dropbox Imports subfolder. Order import reads
 * "Exported order*" files from the dropbox Exports subfolder, submits each one and moves it into a
 * success or failure subfolder. ERPSchedule, the base of Schedule, returns DateTime.MaxValue
 * unless the configured ERP type is "Syspro", so these schedules stay idle when another ERP is
 * configured.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using LorraRex.Core;
using LorraRex.Core.Configuration;
using LorraRex.Core.Logging;
using LorraRex.Core.Operations;
using LorraRex.Core.Schedule;
using LorraRex.Core.Support;
using LorraRex.Core.Support.Extensions;
using LorraRex.Reptile.Integration.IQRetail.ExportTargets.Excel;
using LorraRex.Core.OpenXML.BasicTable;
using System.Diagnostics;
using LorraRex.Reptile.Integration.IQRetail.Services.Syspro;
namespace LorraRex.Reptile.Integration.IQRetail.Services.Syspro
{
    [ScheduledAction]
    class SysproScheduledAction : IScheduledAction
    {
        /// <summary>
        /// One instance per operation key. It recovers its operation name by a reverse lookup in
        /// Operations and times its next run from the configured scheduled times whose filter
        /// matches that name.
        /// </summary>
        public class Schedule : Reptile.Integration.IQRetail.Schedule.ERPSchedule
        {
            /// <summary>
            /// Single throws unless exactly one entry holds this key. == on the interface compares
            /// references, so only the instances stored in Operations match.
            /// </summary>
            public Schedule(IScheduleKey scheduleKey, SysproScheduledAction action)
                : base("Syspro", scheduleKey, action, scheduleLogger)
            {
                Operation =
                    action.Operations.Single(x => x.Value == scheduleKey)
                        .Key;
            }
            protected string Operation { get; private set; }

            /// <summary>
            /// Takes the earliest upcoming occurrence among the matching times. With now at 14:30
            /// and times of 09:00 and 16:00, the candidates are 09:00 tomorrow and 16:00 today, so
            /// 16:00 today wins. When nothing matches, the fallback entry with TimeSpan.MaxValue
            /// yields DateTime.MaxValue, which means no run.
            /// </summary>
            protected override DateTime GetNextActionTimeInternal(DateTime now)
            {
                return ServiceConfiguration.ScheduledTimes.Where(st => st.MatchesFilter(Operation))
                    .DefaultIfEmpty(new ScheduledEventTime(TimeSpan.MaxValue, "*"))
                    .Min(o =>
                    {
                        var dt = DateTime.MaxValue;
                        if (o.Time != TimeSpan.MaxValue)
                        {
                            dt = now.Date.Add(o.Time);
                            // The comparison is <=, so a time equal to now moves to tomorrow
                            // instead of firing again at once.
                            if (dt <= now)
                            {
                                dt = dt.AddDays(1);
                            }
                        }
                        else
                        {
                            // Adding TimeSpan.MaxValue to a date would overflow and throw, so that
                            // marker maps straight to DateTime.MaxValue.
                            return DateTime.MaxValue;
                        }

                        return dt;
                    });
            }
        }
        /// <summary>
        /// Equality is by reference, so the five keys stay distinct even though they are built
        /// identically. DoAction, GetDescription and the Schedule constructor all depend on that
        /// identity.
        /// </summary>
        private class ScheduleKey : BasicScheduleKey, IOperationContextTokenProvider
        {
            public ScheduleKey()
                : base(typeof(SysproScheduledAction), null)
            {

            }

            public override bool Equals(IScheduleKey other)
            {
                return ReferenceEquals(this, other);
            }

            public override bool Equals(object obj)
            {
                return ReferenceEquals(this, obj);
            }

            /// <summary>
            /// Every key returns the same fixed token.
            /// </summary>
            public string Token
            {
                get
                {
                    return "no context";
                }
            }
        }

        /// <summary>
        /// ExportsRoot points at the Imports subfolder and ImportsRoot at the Exports subfolder.
        /// Export writes to the first and ImportSysproOrders reads the second. Both are static, so
        /// DropboxFolder is read only once, when the type is first used.
        /// </summary>
        private class DropboxPath
        {
            public static readonly DropboxPath ExportsRoot = new DropboxPath("Imports");
            public static readonly DropboxPath ImportsRoot = new DropboxPath("Exports");
            public string FolderPath { get; private set; }

            public DropboxPath(string subFolderPath)
            {
                FolderPath = Path.Combine(ServiceConfiguration.DropboxFolder, subFolderPath);
            }

            public string GetFilePath(string fileName)
            {
                return Path.Combine(FolderPath, fileName);
            }
        }

        /// <summary>
        /// LogTag is a const, so it already has its value here even though it is declared further
        /// down.
        /// </summary>
        private static IScheduleLogger scheduleLogger = new ScopelessScheduleLogger(LogTag);
        /// <summary>
        /// Filled on first access to Operations and then kept.
        /// </summary>
        private Dictionary<string, IScheduleKey> _Operations ;
        private const string LogTag = "Honeybee Syspro integrator";

        /// <summary>
        /// Created by the SysproApi property on first use and shared by every operation on this
        /// instance.
        /// </summary>
        SysproAPI sysproapi;

        //Export Customers File
        public void ExportSysproDebtors(DateTime exportTime)
        {
          // The reply is read at ARListOfCustomers/Customer and written to Customers.xlsx with the
          // Customers mapping. This version serves the "customers" key.
          Export(SysproApi.RequestData("ARSQ08"), "ARListOfCustomers", "Customer", "Customers", "Customers", exportTime);
        }

        public void ExportSysproDebtorsData(DateTime exportTime)
        {
            // Same target file and mapping as ExportSysproDebtors, but the data comes from
            // RequestDebtorsData. ExportSyspro uses this version.
            Export(SysproApi.RequestDebtorsData(), "ARListOfCustomers", "Customer", "Customers", "Customers", exportTime);
        }


        //Export Stock File
        public void ExportSysproStock(DateTime exportTime)
        {
            // The file name is fixed, so each run overwrites Products.xlsx.
            Export(SysproApi.RequestData("INVQPL"), "InvPriceListQuery", "StockItem", "Products", "Products", exportTime);
        }

        //Export Sales File
        public void ExportSysproSalesOrder(DateTime exportTime)
        {
            // The name gets a stamp of day, month and year, then " - ", then 24-hour hours,
            // minutes and seconds. Each run therefore keeps its own Sales file unless two runs
            // fall within the same second.
            Export(SysproApi.RequestSalesData(ServiceConfiguration.SysproSalesOrderDays), "SOListLineItems", "SaleItem", "Sales", "Sales" + exportTime.ToString("ddMMyyyy - HHmmss"), exportTime);
        }

        //Import Order Files
        public void ImportSysproOrders(DateTime importTime)
        {
            // The XML branch records each failure and carries on with the next file. The Excel
            // branch rethrows after filing its first failure, which stops the loop.
            if (ServiceConfiguration.UseXMLforOrders)
            {
                // Read once per call from a path relative to the working directory. If it is
                // missing, the method throws before any order file is touched.
                string mappingfile = File.ReadAllText(@".\Config\SysproSalesOrderParameters.txt");
                // Matches any name that starts with "Exported order", whatever its extension.
                String filter = "Exported order*";
                String importPath = DropboxPath.ImportsRoot.FolderPath;

                // Process the list of files found in the directory.
                string[] sFiles = Directory.GetFiles(importPath, filter, SearchOption.TopDirectoryOnly);

                foreach (string orderPath in sFiles)
                {
                    Boolean importsuccessful = true;
                    Exception ex = null;

                    String orderXML;

                    // Stays empty when the import fails.
                    string syspro_result = "";

                    // Create a FileInfo  
                    FileInfo fileInfo_file = new FileInfo(orderPath);

                    try
                    {
                        // DTDs are skipped and no resolver is set, so the reader fetches no
                        // external resources while parsing.
                        using (XmlReader orderReader = XmlReader.Create(orderPath, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
                        {
                            // A parse failure lands in the catch below, so the file is filed as
                            // failed and the loop goes on.
                            orderXML = XElement.Load(orderReader).ToString();
                        }
                        // ToString of the loaded element drops any XML declaration, so only the
                        // element markup is sent.
                        syspro_result = SysproApi.SubmitSalesOrderXML(orderXML, mappingfile);
                    }
                    catch (Exception ex2)
                    {
                        importsuccessful = false;
                        Trace.WriteLine("An exception was thrown.");
                        ex = ex2;
                    }

                    // The moves below sit outside the try. A failure to move or write here escapes
                    // to DoSafeAction and ends the loop.
                    if (importsuccessful == false)
                    {
                        // Creates a new folder in Imports Folder
                        string moveto_path = Path.Combine(importPath, "FailedOrderImports");

                        // Determine whether the directory exists.
                        if (!Directory.Exists(moveto_path))
                        {
                            // Create the directory it does not exist.
                            Directory.CreateDirectory(moveto_path);
                        }

                        // File.Move throws if the target exists, so an older copy and its
                        // Error.txt are deleted first. For "Exported order 7.xml" the note is
                        // "Exported order 7.xmlError.txt".
                        if (File.Exists(Path.Combine(moveto_path, fileInfo_file.Name)) == false)
                        {
                            // Move the order file into Failed Order Imports Folder.
                            File.Move(fileInfo_file.FullName, Path.Combine(moveto_path, fileInfo_file.Name));
                            // ex is set whenever importsuccessful is false, because only the catch
                            // clears that flag.
                            File.WriteAllText(Path.Combine(moveto_path, fileInfo_file.Name + "Error.txt"), ex.ToString());
                            Trace.WriteLine(ex);
                        }
                        else
                        {
                            // File.Delete does not throw when the file is absent, so a missing old
                            // Error.txt is harmless.
                            File.Delete(Path.Combine(moveto_path, fileInfo_file.Name));
                            File.Delete(Path.Combine(moveto_path, fileInfo_file.Name + "Error.txt"));
                            // Move the order file into Failed Order Imports Folder.
                            File.Move(fileInfo_file.FullName, Path.Combine(moveto_path, fileInfo_file.Name));
                            File.WriteAllText(Path.Combine(moveto_path, fileInfo_file.Name + "Error.txt"), ex.ToString());
                            Trace.WriteLine(ex);
                        }

                    }
                    else
                    {
                        // Creates a new folder in Imports Folder
                        string moveto_path = Path.Combine(importPath, "SuccessfulOrderImports");

                        // Determine whether the directory exists.
                        if (!Directory.Exists(moveto_path))
                        {
                            // Create the directory it does not exist.
                            Directory.CreateDirectory(moveto_path);
                        }

                        // Same overwrite pattern as the failure branch, but the companion file is
                        // Results.txt and holds the Syspro reply.
                        if (File.Exists(Path.Combine(moveto_path, fileInfo_file.Name)) == false)
                        {
                            // Move the order file into Succesful Order Imports Folder.
                            File.Move(fileInfo_file.FullName, Path.Combine(moveto_path, fileInfo_file.Name));
                            File.WriteAllText(Path.Combine(moveto_path, fileInfo_file.Name + "Results.txt"), syspro_result);
                            Trace.WriteLine(syspro_result);

                        }
                        else
                        {
                            // Delete Files if the exist
                            File.Delete(Path.Combine(moveto_path, fileInfo_file.Name));
                            File.Delete(Path.Combine(moveto_path, fileInfo_file.Name + "Results.txt"));
                            // Move the order file into Succesful Order Imports Folder.
                            File.Move(fileInfo_file.FullName, Path.Combine(moveto_path, fileInfo_file.Name));
                            File.WriteAllText(Path.Combine(moveto_path, fileInfo_file.Name + "Results.txt"), syspro_result);
                            Trace.WriteLine(syspro_result);
                        }
                    }
                    

                }
            }
            else
            {
                //Program uses excel files to import orders
                string mappingfile = File.ReadAllText(@".\Config\SysproSalesOrderParameters.txt");
                // Uses the same filter and folder as the XML branch, so the setting decides how
                // every matching file is parsed.
                String filter = "Exported order*";
                String importPath = DropboxPath.ImportsRoot.FolderPath;

                // Process the list of files found in the directory.
                string[] sFiles = Directory.GetFiles(importPath, filter, SearchOption.TopDirectoryOnly);

                foreach (string sFile in sFiles)
                {
                    Boolean importsuccessful = true;
                    Exception ex = null;

                    // Create a FileInfo  
                    FileInfo fileInfo_file = new FileInfo(sFile);

                    // The using blocks close the workbook before the file is moved below. Moving
                    // it while it is still open would fail.
                    using (FileStream stream = File.OpenRead(fileInfo_file.FullName))
                    {
                        using (ExcelBasicTableReader bt = new ExcelBasicTableReader(stream))
                        {
                            // Rows come from the "Orders" sheet, and the first row supplies the
                            // column headers.
                            bt.SheetName = "Orders";
                            bt.FirstRowContainsHeader = true;

                            try
                            {
                                // Only this call is guarded. A failure while opening the file or
                                // building the reader escapes without moving the file.
                                SysproApi.SubmitSalesOrder(bt.RowValues, mappingfile);
                            }
                            catch (Exception ex2)
                            {
                                importsuccessful = false;
                                Trace.WriteLine("An exception was thrown.");
                                ex = ex2;
                            }
                        }
                    }

                    if (importsuccessful == false)
                    {
                        // Creates a new folder in Imports Folder
                        string moveto_path = Path.Combine(importPath, "FailedOrderImports");

                        // Determine whether the directory exists.
                        if (!Directory.Exists(moveto_path))
                        {
                            // Create the directory it does not exist.
                            Directory.CreateDirectory(moveto_path);
                        }

                        if (File.Exists(Path.Combine(moveto_path, fileInfo_file.Name)) == false)
                        {

                            // Move the order file into Failed Order Imports Folder.
                            File.Move(fileInfo_file.FullName, Path.Combine(moveto_path, fileInfo_file.Name));
                            File.WriteAllText(Path.Combine(moveto_path, fileInfo_file.Name + "Error.txt"), ex.ToString());
                            // Rethrowing ends the loop, so any later files wait for the next run.
                            // The exception text is already saved in Error.txt, and DoSafeAction
                            // logs it.
                            throw ex;

                        }
                        else
                        {
                            // Delete Files if the exist
                            File.Delete(Path.Combine(moveto_path, fileInfo_file.Name));
                            File.Delete(Path.Combine(moveto_path, fileInfo_file.Name + "Error.txt"));
                            // Move the order file into Failed Order Imports Folder.
                            File.Move(fileInfo_file.FullName, Path.Combine(moveto_path, fileInfo_file.Name));
                            File.WriteAllText(Path.Combine(moveto_path, fileInfo_file.Name + "Error.txt"), ex.ToString());
                            throw ex;

                        }

                    }
                    else
                    {
                        // Creates a new folder in Imports Folder
                        string moveto_path = Path.Combine(importPath, "SuccessfulOrderImports");
                        // Determine whether the directory exists.
                        if (!Directory.Exists(moveto_path))
                        {
                            // Create the directory it does not exist.
                            Directory.CreateDirectory(moveto_path);
                        }

                        // A successful Excel import only moves the file; it writes no results
                        // file.
                        string move_filename = Path.Combine(moveto_path, fileInfo_file.Name);

                        if (File.Exists(move_filename) == false)
                        {
                            // Move the order file into Succesful Order Imports Folder.
                            File.Move(fileInfo_file.FullName, Path.Combine(moveto_path, fileInfo_file.Name));

                        }
                        else
                        {
                            // Delete Files if the exist
                            File.Delete(move_filename);
                            // Move the order file into Succesful Order Imports Folder.
                            File.Move(fileInfo_file.FullName, Path.Combine(moveto_path, fileInfo_file.Name));


                        }
                    }
                }
            }
        }

        /// <summary>
        /// Both cases run the same query and write StockLevels.xlsx. The setting only picks the
        /// mapping. The comma in the root name makes Export descend two levels.
        /// </summary>
        public void ExportSysproStockLevels(DateTime exportTime)
        {
            if (ServiceConfiguration.PopulateAllWarehouses==true)
            {
              Export(SysproApi.RequestData("INVQ21"), "InventoryWarehouseActivity,StockCodes", "StockCodeActivity", "StockLevelsAllWarehouses", "StockLevels", exportTime);
            }
            else
            {
              Export(SysproApi.RequestData("INVQ21"), "InventoryWarehouseActivity,StockCodes", "StockCodeActivity", "StockLevelsNullWarehouse", "StockLevels", exportTime);
            }
        }

        /// <summary>
        /// Built once and then reused. The key instances are the identities that the schedules,
        /// DoAction and GetDescription compare against, so rebuilding the dictionary would orphan
        /// existing schedules.
        /// </summary>
        public Dictionary<string, IScheduleKey> Operations
        {
            get
            {
                return _Operations = _Operations ?? new Dictionary<string, IScheduleKey>()
                {
                    {"customers", new ScheduleKey()},
                    {"exports", new ScheduleKey()},
                    {"products", new ScheduleKey()},
                    {"stocklevels", new ScheduleKey()},
                    {"orders", new ScheduleKey()}
                };
            }
        }

        /// <summary>
        /// Returns one Schedule per operation, each bound to this action.
        /// </summary>
        public ICollection<ISchedule> GetSchedules()
        {
            return Operations
                .Select(op => new Schedule(op.Value, this))
                .ToArray();
        }

        //Runs all exports followed by the order import
        public void ExportSyspro(DateTime exportTime)
        {
            // All steps run inside one DoSafeAction call, so the first exception skips every later
            // step, including the order import.
            ExportSysproDebtorsData(exportTime);
            ExportSysproStock(exportTime);
            ExportSysproStockLevels(exportTime);
            ExportSysproSalesOrder(exportTime);
            ImportSysproOrders(exportTime);
        }

        public ScheduleActionResult DoAction(IScheduleKey key, DateTime actionTime)
        {
            // The checks are independent ifs, not else-ifs. A key that matches none of them does
            // nothing and still returns Reschedule.
            if (key == Operations["exports"])
            {
                // DoSafeAction logs and swallows every failure, so the scheduler always receives
                // ScheduleActionResult.Reschedule, even after an error.
                DoSafeAction(() => ExportSyspro(actionTime));
            }

            if (key == Operations["customers"])
            {
                DoSafeAction(() => ExportSysproDebtors(actionTime));
            }

            if (key == Operations["products"])
            {
                DoSafeAction(() => ExportSysproStock(actionTime));
            }

            if (key == Operations["stocklevels"])
            {
                DoSafeAction(() => ExportSysproStockLevels(actionTime));
            }

            if (key == Operations["orders"])
            {
                DoSafeAction(() => ImportSysproOrders(actionTime));
            }

            return ScheduleActionResult.Reschedule;
        }

        /// <summary>
        /// Accepts only the exact key instances from Operations. Any other key, even one built the
        /// same way, raises ArgumentException.
        /// </summary>
        public IScheduleDescription GetDescription(IScheduleKey key)
        {
            if (!Operations.Any(op => (ReferenceEquals(op.Value, key))))
            {
                throw new ArgumentException("Invalid key instance");
            }

            return new BasicScheduleDescription(key);
        }

        /// <summary>
        /// The catches run from most to least specific. Syspro errors log their full text, a
        /// missing DLL logs a fixed message, and anything else is formatted by FormatForLog.
        /// </summary>
        private static void DoSafeAction(Action action)
        {
            try
            {
                action();
            }
            catch (SysproAPIException ex)
            {
                ScopelessLogger.Log.Error(LogTag, ex.ToString());
            }
            catch (DllNotFoundException)
            {
                ScopelessLogger.Log.Error(LogTag, "Encore.dll not found.");
            }
            catch (Exception ex)
            {
                ScopelessLogger.Log.Error(LogTag, ex.FormatForLog());
            }
        }

        /// <summary>
        /// Created on first use, so building the action does not touch the Syspro library; the
        /// first operation does.
        /// </summary>
        SysproAPI SysproApi
        {
            get
            {
                return sysproapi = sysproapi ?? new SysproAPI();
            }
        }

        /// <summary>
        /// Walks down from the document root. "Products" style roots select root/sub, while
        /// "InventoryWarehouseActivity,StockCodes" with "StockCodeActivity" selects
        /// InventoryWarehouseActivity/StockCodes/StockCodeActivity. Element returns null for a
        /// missing name, so a reply without the expected root throws here before any file is
        /// created.
        /// </summary>
        private static void Export(XDocument sysEntities, String sysRootAttribute, String sysSubAttribute, String mappingFileName, String exportFileName, DateTime exportTime)
        {
            System.Diagnostics.Trace.Write(@"Received Data. Converting to Excel");
            

            // A lazy query, evaluated only when the writer enumerates it.
            IEnumerable<XElement> entities;
            if (sysRootAttribute.Contains(","))
            {
                string[] sysRootAttributes = sysRootAttribute.Split(',');
                // Only the first two comma-separated names are used.
                entities = sysEntities.Element(sysRootAttributes[0]).Element(sysRootAttributes[1]).Elements(sysSubAttribute);
            }
            else
            {
                entities = sysEntities.Element(sysRootAttribute).Elements(sysSubAttribute);
            }
            System.Diagnostics.Trace.WriteLine("Extracting Data from xml");
            System.Diagnostics.Trace.WriteLine(entities.ToString());

            var excelExportFile = exportFileName + ".xlsx";
            var excelExportPath = DropboxPath.ExportsRoot.GetFilePath(excelExportFile);
            System.Diagnostics.Trace.WriteLine(excelExportPath);
            // File.Create replaces any existing file of the same name.
            using (var fileStream = File.Create(excelExportPath))
            {
                var writer = new ExcelFileWriter();
                // Passes the mapping name with its configuration file path and an empty user
                // table.
                writer.Export(fileStream, entities, HoneybeeUsers, mappingFileName, GetConfigurationFilePath(mappingFileName));
            }
        }

        /// <summary>
        /// For "Products" this gives ERPInstallPath\Config\Products.txt, made absolute. A relative
        /// install path resolves against the working directory.
        /// </summary>
        private static string GetConfigurationFilePath(string itemName)
        {
            return Path.GetFullPath(Path.Combine(ServiceConfiguration.ERPInstallPath, @"Config\" + itemName + ".txt"));
        }

        /// <summary>
        /// Returns a new empty dictionary on every access.
        /// </summary>
        private static IDictionary<int, string> HoneybeeUsers
        {
            get
            {
                return new Dictionary<int, string>();
            }
        }
    }
}

namespace LorraRex.Reptile.Integration.IQRetail.Schedule
{
    /// <summary>
    /// Gates a schedule on the configured ERP type, so only the integration matching
    /// ServiceConfiguration.ERPType ever gets a run time.
    /// </summary>
    public abstract class ERPSchedule : BasicSchedule
    {
        public ERPSchedule(String erpType, IScheduleKey scheduleKey, IScheduledAction action, IScheduleLogger scheduleLogger)
            : base(scheduleKey, action, scheduleLogger)
        {
            ERPType = erpType;
        }

        public String ERPType { get; private set; }

        protected abstract DateTime GetNextActionTimeInternal(DateTime now);

        public override DateTime GetNextActionTime(DateTime now)
        {
            // The comparison ignores case with invariant rules, so a configured "SYSPRO" matches
            // "Syspro". A mismatch returns DateTime.MaxValue, meaning never.
            if (ERPType.Equals(ServiceConfiguration.ERPType, StringComparison.InvariantCultureIgnoreCase) == false)
            {
                return DateTime.MaxValue;
            }

            return GetNextActionTimeInternal(now);
        }
    }

}
