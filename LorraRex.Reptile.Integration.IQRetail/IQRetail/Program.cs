/*
 * Runs an integration program either as a Windows service or as a command-line tool that exports
 * data from, or imports documents into, the ERP system named by ServiceConfiguration.ERPType. Main
 * first sets up how that ERP's libraries are found, then hands the arguments to ServiceMain
 * through DoAction. Custom switches reach RunWithCustomArguments, which opens a console and calls
 * one Test method. Each Test method checks the ERP type again and passes a lambda to one of four
 * Call...Service helpers. The helpers build a fresh scheduled-action object, run the lambda and
 * log failures to Trace, exiting the process only when an ERP library is missing.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading;
using LorraRex.Core.Service;
using LorraRex.Core.Service.Controller;
using LorraRex.Core.Support.Extensions;
using LorraRex.Reptile.Integration.IQRetail;
using LorraRex.Reptile.Integration.IQRetail.Services;
using LorraRex.Reptile.Integration.IQRetail.Services.IQRetail;
using LorraRex.Reptile.Integration.IQRetail.Services.Palladium;
using LorraRex.Reptile.Integration.IQRetail.Services.Pastel;
using LorraRex.Reptile.Integration.IQRetail.Services.Syspro;
using ServiceConfiguration = LorraRex.Reptile.Integration.IQRetail.ServiceConfiguration;

namespace IQRetail
{
    /// <summary>
    /// Derives from ServiceMain and overrides the standalone run, the custom-argument handling and
    /// the service list. It keeps no fields; every setting it reads comes from the static
    /// ServiceConfiguration.
    /// </summary>
    class Program : ServiceMain
    {
        /// <summary>
        /// Win32 call that attaches the process to another process's console. Passing -1 selects
        /// the parent process's console, which is how output reaches the command prompt that
        /// started the program. Every call site here ignores the returned success flag.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern bool AttachConsole(int pid);

        /// <summary>
        /// Win32 call that adds a directory to the search path for native DLLs. It has to run
        /// before the first P/Invoke into an ERP library, so that the library is looked for in the
        /// ERP install folder.
        /// </summary>
        [DllImport(@"kernel32.dll")]
        static extern bool SetDllDirectory(string directory);

        /// <summary>
        /// The order matters: ERP-specific library lookup is set up before DoAction, because the
        /// work DoAction starts may touch those libraries and the lookup must already be in place
        /// when they are first needed.
        /// </summary>
        static void Main(string[] args)
        {
            // For testing
            Trace.WriteLine("Starting the program");
            // Trace is process-wide, so this indent applies to everything logged during DoAction
            // until the matching Unindent at the end of Main.
            Trace.Indent();
            Trace.WriteLine("Entering Main");
            // Flushing now makes the start-up lines visible even when DoAction never returns, as
            // happens when the service runs as a standalone exe.
            Trace.Flush();

            // Load Pall DLL at run-time
            if (ServiceConfiguration.ERPType == "Palladium")
            {
                // The handler is only registered here. The runtime calls it later, each time it
                // fails to resolve an assembly, so PallIntegration.dll is loaded lazily on first
                // use of one of its types.
                AppDomain.CurrentDomain.AssemblyResolve += (sender, arguments) =>
                {
                    // Keeps only the simple name from the assembly display name and lowercases it.
                    // For example, "PallIntegration, Culture=neutral" becomes "pallintegration",
                    // so the match does not depend on case or version details.
                    string assemblyToResolve = arguments.Name.Split(new[] { ',' }).First().ToLowerInvariant();
                    if (assemblyToResolve == "pallintegration")
                    {
                        // Loads the file from the ERP install folder given in the configuration,
                        // turned into an absolute path. If the file is absent, Assembly.LoadFrom
                        // throws FileNotFoundException.
                        return Assembly.LoadFrom(Path.GetFullPath(Path.Combine(ServiceConfiguration.ERPInstallPath, "PallIntegration.dll")));
                    }
                    // Every other unresolved assembly also reaches this handler, so these two
                    // lines are logged for any name other than PallIntegration. Returning null
                    // lets the runtime raise its normal load failure for that assembly.
                    Trace.WriteLine("Could not load PallIntegration.dll");
                    Trace.WriteLine(Path.GetFullPath(Path.Combine(ServiceConfiguration.ERPInstallPath, "PallIntegration.dll")));
                    return null;
                };
                
                // This is written straight after the handler is registered; no DLL has been loaded
                // yet at this point.
                Trace.WriteLine("Finished loading dll");

            }
            else if (ServiceConfiguration.ERPType == "IQRetail")
            {
                // The return value is not checked. If the folder does not hold the library, the
                // problem surfaces later as a DllNotFoundException inside CallIQRetailService,
                // which ends the process with code 1.
                SetDllDirectory(ServiceConfiguration.ERPInstallPath);    
            }

            // Pass on to ServiceMain to interpret the arguments
            new Program().DoAction(args);

            // For testing
            Trace.WriteLine("Exiting Main");
            // Reverses the Indent at the top of Main. Control only gets here when DoAction
            // returns, not after Environment.Exit in one of the Call...Service helpers.
            Trace.Unindent();
            Trace.Flush();
        }

        /// <summary>
        /// Used when the program runs as a plain executable rather than under the service control
        /// manager. It creates the same Service type that the Services property gives the framework
        /// and drives it through its controller interface.
        /// </summary>
        protected override void RunServiceAsStandaloneExe(string[] args)
        {
            base.RunServiceAsStandaloneExe(args);

            IServiceController controller = new LorraRex.Reptile.Integration.IQRetail.Service();
            controller.Start();

            // Start is expected to return immediately, relying on Start to spawn one or more threads
            // to do its job. Here I wait indefinitely with infinite timeout so the program exits when I hit Ctrl-C
            System.Threading.Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// args contains parameters passed in from the command line or a shortcut
        /// </summary>
        /// <param name="args">The command line argument array</param>
        protected override void RunWithCustomArguments(String[] args)
        {
            // Switches are tested in order and each match returns at once, so only the first
            // argument picks the action. Matching ignores case, which lets "/creditnotes" as
            // printed in the usage text match "/creditNotes". args[0] is read with no length
            // check, so at least one argument is expected.
            if ("/testsetup".Equals(args[0], StringComparison.OrdinalIgnoreCase))
            {
                // Every switch opens or attaches a console before its test, so that anything
                // written to the console during the test appears in a command window.
                OpenConsole(args);
                TestSetup();
                return;
            }
            // An InvalidOperationException thrown by a Test method for an unsupported ERP type is
            // not caught in single-argument branches like this one. It passes back to the
            // ServiceMain code that called this method.
            if ("/customers".Equals(args[0], StringComparison.OrdinalIgnoreCase))
            {
                OpenConsole(args);
                TestCustomers();
                return;
            }
            if ("/products".Equals(args[0], StringComparison.OrdinalIgnoreCase))
            {
                OpenConsole(args);
                TestProducts();
                return;
            }
            // "/productsiter" and "/productpictures" work for IQRetail only; their Test methods
            // throw for any other ERP type.
            if ("/productsiter".Equals(args[0], StringComparison.OrdinalIgnoreCase))
            {
                OpenConsole(args);
                TestProductsIter();
                return;
            }
            if ("/productpictures".Equals(args[0], StringComparison.OrdinalIgnoreCase))
            {
                OpenConsole(args);
                TestProductsPictures();
                return;
            }
            if ("/salesreps".Equals(args[0], StringComparison.OrdinalIgnoreCase))
            {
                OpenConsole(args);
                TestSalesReps();
                return;
            }
            if ("/orders".Equals(args[0], StringComparison.OrdinalIgnoreCase))
            {
                OpenConsole(args);
                // The try covers both reading args[1] and the test call. With no second argument,
                // the IndexOutOfRangeException lands in the catch. So does an
                // InvalidOperationException from TestTextOrders for an ERP type that method has no
                // case for.
                try
                {
                    // A second argument other than "-xml", such as "/cmd", takes the database
                    // import too.
                    if ("-xml".Equals(args[1], StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine("Processing XML file");
                        TestTextOrders();
                    }
                    else
                    {
                        TestOrders();
                    }
                }
                catch
                {
                    // Example: with ERPType Syspro, "/orders -xml" makes TestTextOrders throw, and
                    // this fallback then runs ImportSysproOrders through TestOrders. An exception
                    // thrown by this call is not caught and leaves the method.
                    TestOrders();
                }
                return;
            }
            if ("/creditNotes".Equals(args[0], StringComparison.OrdinalIgnoreCase))
            {
                OpenConsole(args);
                try
                {
                    // The same text-or-database choice as /orders, with credit notes as the
                    // document kind.
                    if ("-xml".Equals(args[1], StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine("Processing XML file");
                        TestTextCreditNotes();
                    }
                    else
                    {
                        TestCreditNotes();
                    }
                }
                catch
                {
                    // Reached with a single argument or after a failed text import. For any ERP
                    // type other than Palladium, both TestTextCreditNotes and this call throw, and
                    // the second exception leaves the method.
                    TestCreditNotes();
                }
                return;
            }
            if ("/quotes".Equals(args[0], StringComparison.OrdinalIgnoreCase))
            {
                OpenConsole(args);
                // The text-or-database choice follows the same pattern as /orders.
                try
                {
                    if ("-xml".Equals(args[1], StringComparison.OrdinalIgnoreCase))
                    {
                        TestTextQuotes();
                    }   
                    else
                    {
                        TestQuotes();
                    }
                }
                catch
                {
                    // Example: with ERPType IQRetail, "/quotes -xml" throws in TestTextQuotes and
                    // ends up here, which runs ImportIQRetailQuotes.
                    TestQuotes();
                }
                return;
            }
            if ("/quotesfreehand".Equals(args[0], StringComparison.OrdinalIgnoreCase))
            {
                OpenConsole(args);
                // This follows the same pattern as /quotes.
                try
                {
                    if ("-xml".Equals(args[1], StringComparison.OrdinalIgnoreCase))
                    {
                        TestTextQuotesFreehand();
                    } 
                    else
                    {
                        TestQuotesFreehand();
                    }
                }
                catch
                {
                    // Freehand quotes exist only for Palladium, in both the text and the database
                    // variant, so for other ERP types this fallback throws too.
                    TestQuotesFreehand();
                }                
                return;
            }
            // "/invoices" is IQRetail only, while "/sales" just below has a branch for each of
            // three ERP types.
            if ("/invoices".Equals(args[0], StringComparison.OrdinalIgnoreCase))
            {
                OpenConsole(args);
                TestRequestInvoices();
                return;
            }
            // For Palladium, "/sales" exports invoices first and then orders, as two separate
            // helper calls.
            if ("/sales".Equals(args[0], StringComparison.OrdinalIgnoreCase))
            {
                OpenConsole(args);
                TestRequestOrders();
                return;
            }
            // "/allSales" is Syspro only and runs the same ExportSysproSalesOrder that "/sales"
            // uses for Syspro.
            if ("/allSales".Equals(args[0], StringComparison.OrdinalIgnoreCase))
            {
                OpenConsole(args);
                TestRequestAllOrders();
                return;
            }
            if ("/stockLevels".Equals(args[0], StringComparison.OrdinalIgnoreCase))
            {
                OpenConsole(args);
                TestStockLevels();
                return;
            }
            // The four "/dealsby" switches and "/dealsbyitemized" each map to one IQRetail deal
            // export; every other ERP type throws.
            if ("/dealsbygd".Equals(args[0], StringComparison.OrdinalIgnoreCase))
            {
                OpenConsole(args);
                TestDealsByGroupDepartment();
                return;
            }
            if ("/dealsbygp".Equals(args[0], StringComparison.OrdinalIgnoreCase))
            {
                OpenConsole(args);
                TestDealsByGroupProduct();
                return;
            }
            if ("/dealsbydp".Equals(args[0], StringComparison.OrdinalIgnoreCase))
            {
                OpenConsole(args);
                TestDealsByDebtorProduct();
                return;
            }
            if ("/dealsbydd".Equals(args[0], StringComparison.OrdinalIgnoreCase))
            {
                OpenConsole(args);
                TestDealsByDebtorDepartment();
                return;
            }
            if ("/dealsbyitemized".Equals(args[0], StringComparison.OrdinalIgnoreCase))
            {
                OpenConsole(args);
                TestDealsItemized();
                return;
            }
            // "/sqlexports" runs ExportIQRetailSQLQuery and needs ERPType IQRetail.
            if ("/sqlexports".Equals(args[0], StringComparison.OrdinalIgnoreCase))
            {
                OpenConsole(args);
                TestSQL();
                return;
            }
            // "/all" runs several exports, and for some ERP types an import, in one pass; see
            // TestAll for how a failure midway is handled.
            if ("/all".Equals(args[0], StringComparison.OrdinalIgnoreCase))
            {
                OpenConsole(args);
                TestAll();
                return;
            }

            // Getting a SHA1 hash for the password
            if ("/sha1".Equals(args[0], StringComparison.OrdinalIgnoreCase) && args.Length == 2)
            {
                OpenConsole(args);
                CalculateSha1(args[1]);
                return;
            }

            // Show usage if missed it
            ShowUsage();
        }

       
        /// <summary>
        /// Each read builds a new Service instance. The array holds exactly one service, the same
        /// type that RunServiceAsStandaloneExe starts.
        /// </summary>
        protected override ServiceBase[] Services
        {
            get
            {
                return new ServiceBase[] { new LorraRex.Reptile.Integration.IQRetail.Service() };
            }
        }

        /// <summary>
        /// Shares its name and parameters with ServiceMain.OpenConsole, so the base method is
        /// called through the class name. Only when it returns false does this fall back to the
        /// parent console.
        /// </summary>
        static void OpenConsole(String[] args)
        {
            if (!ServiceMain.OpenConsole(args))
            {
                // If /service and no /cmd and no /newcmd then we need to attach to the console attached to the command line
                AttachConsole(-1);
            }
        }

        /// <summary>
        /// For IQRetail this runs a dedicated setup test, but for Pastel and Palladium the setup
        /// check is a full export. Syspro and any other type throw.
        /// </summary>
        void TestSetup()
        {
            switch (ServiceConfiguration.ERPType)
            {
                case "IQRetail":
                    CallIQRetailService(s => s.TestSetup());
                    break;
                case "Pastel":
                    CallPastelService(s => s.ExportPastelAll());
                    break;
                case "Palladium":
                    CallPalladiumService(s => s.ExportPalladium(DateTime.Now));
                    break;
                // Unlisted ERP types throw before any Call...Service helper runs. The exception is
                // therefore not logged by a helper and leaves through RunWithCustomArguments.
                default:
                    throw new InvalidOperationException("This method is not supported by the currently configured ERP Type");
            }
        }

        /// <summary>
        /// Syspro uses ExportSysproDebtorsData here, while TestAll calls ExportSysproDebtors.
        /// Pastel has no customer export and throws.
        /// </summary>
        void TestCustomers()
        {
            switch (ServiceConfiguration.ERPType)
            {
                case "IQRetail":
                    CallIQRetailService(s => s.ExportIQRetailDebtors(DateTime.Now));
                    break;
                case "Syspro":
                    CallSysproService(s => s.ExportSysproDebtorsData(DateTime.Now));
                    break;
                case "Palladium":
                    CallPalladiumService(s => s.ExportPalladiumDebtors(DateTime.Now));
                    break;
                default:
                    throw new InvalidOperationException("This method is not supported by the currently configured ERP Type");
            }
        }

        /// <summary>
        /// Same dispatch as TestCustomers, using each ERP type's stock export.
        /// </summary>
        void TestProducts()
        {
            switch (ServiceConfiguration.ERPType)
            {
                case "IQRetail":
                    // Test that we can read the stock table (Item maintenance, as an example)
                    CallIQRetailService(s => s.ExportIQRetailStock(DateTime.Now));
                    break;
                case "Syspro":
                    CallSysproService(s => s.ExportSysproStock(DateTime.Now));
                    break;
                case "Palladium":
                    CallPalladiumService(s => s.ExportPalladiumStock(DateTime.Now));
                    break;
                default:
                    throw new InvalidOperationException("This method is not supported by the currently configured ERP Type");
            }
        }

        /// <summary>
        /// Sales reps can only be exported from Palladium.
        /// </summary>
        void TestSalesReps()
        {
            if (ServiceConfiguration.ERPType == "Palladium")
            {
                CallPalladiumService(s => s.ExportPalladiumSalesReps(DateTime.Now));
            }
            else
                throw new InvalidOperationException("This method is not supported by the currently configured ERP Type");
        }

        /// <summary>
        /// Runs the IQRetail stock-details-by-code export; other ERP types throw.
        /// </summary>
        void TestProductsIter()
        {
            if (ServiceConfiguration.ERPType == "IQRetail")
            {
                // Test that we can read the stock table (Item maintenance, as an example)
                CallIQRetailService(s => s.ExportIQRetailStockDetailsByCode(DateTime.Now));
            }
            else
                throw new InvalidOperationException("This method is not supported by the currently configured ERP Type");
        }

        /// <summary>
        /// Each ERP type has its own sales export. Pastel and unknown types throw.
        /// </summary>
        void TestRequestOrders()
        {
            switch (ServiceConfiguration.ERPType)
            {
                case "IQRetail":
                    CallIQRetailService(s => s.ExportIQRetailSalesOrder(DateTime.Now));
                    break;
                case "Syspro":
                    CallSysproService(s => s.ExportSysproSalesOrder(DateTime.Now));
                    break;
                case "Palladium":
                    // The two Palladium exports go through separate helper calls. A logged failure
                    // in the invoice export therefore does not stop the order export, and each
                    // export gets its own fresh PalladiumScheduledAction.
                    CallPalladiumService(s => s.ExportPalladiumSalesInvoices(DateTime.Now));
                    CallPalladiumService(s => s.ExportPalladiumSalesOrders(DateTime.Now));
                    break;
                default:
                    throw new InvalidOperationException("This method is not supported by the currently configured ERP Type");
            }
        }

        /// <summary>
        /// Runs the IQRetail sales-invoice export; other ERP types throw.
        /// </summary>
        void TestRequestInvoices()
        {
            if (ServiceConfiguration.ERPType == "IQRetail")
            {
                // Test that we can read the sales tables
                CallIQRetailService(s => s.ExportIQRetailSalesInvoices(DateTime.Now));
            }
            else
                throw new InvalidOperationException("This method is not supported by the currently configured ERP Type");
        }

        /// <summary>
        /// Syspro only; it calls the same export as the Syspro branch of TestRequestOrders.
        /// </summary>
        void TestRequestAllOrders()
        {
            if (ServiceConfiguration.ERPType == "Syspro")
            {
                CallSysproService(s => s.ExportSysproSalesOrder(DateTime.Now));
            }
            else
                throw new InvalidOperationException("This method is not supported by the currently configured ERP Type");
        }

        /// <summary>
        /// Runs the IQRetail stock-pictures-by-code export; other ERP types throw.
        /// </summary>
        void TestProductsPictures()
        {
            if (ServiceConfiguration.ERPType == "IQRetail")
            {
                // Test that we can read the stock table (Item maintenance, as an example)
                CallIQRetailService(s => s.ExportIQRetailStockPicturesByCode(DateTime.Now));
            }
            else
                throw new InvalidOperationException("This method is not supported by the currently configured ERP Type");
        }
        /// <summary>
        /// Imports orders from the database source for each supported ERP type. For Palladium, the
        /// document kind depends on configuration.
        /// </summary>
        void TestOrders()
        {
            switch (ServiceConfiguration.ERPType)
            {
                case "IQRetail":
                    // Test that we can add a sales order
                    CallIQRetailService(s => s.ImportIQRetailOrders(DateTime.Now));
                    break;
                case "Syspro":
                    CallSysproService(s => s.ImportSysproOrders(DateTime.Now));
                    break;
                case "Palladium":
                    // The OrderIntegrationType setting picks the document kind passed to the
                    // import: "SalesOrders" gives "Order" and "SalesInvoices" gives "Invoice". Any
                    // other value matches neither branch, and the method returns without importing
                    // or logging anything.
                    if (ServiceConfiguration.OrderIntegrationType == "SalesOrders")
                    {
                        CallPalladiumService(s => s.ImportPalladiumSalesDocuments(DateTime.Now, "Order"));
                    }
                    else if (ServiceConfiguration.OrderIntegrationType == "SalesInvoices")
                    {
                        CallPalladiumService(s => s.ImportPalladiumSalesDocuments(DateTime.Now, "Invoice"));
                    }

                    break;
                default:
                    throw new InvalidOperationException("This method is not supported by the currently configured ERP Type");
            }
        }

        /// <summary>
        /// Mirrors TestOrders but reads Palladium documents from a text file. IQRetail runs the
        /// same ImportIQRetailOrders as the database path. There is no Syspro case, so "/orders
        /// -xml" under Syspro throws and falls back to TestOrders.
        /// </summary>
        void TestTextOrders()
        {
            switch (ServiceConfiguration.ERPType)
            {
                case "IQRetail":
                    // Test that we can add a sales order
                    CallIQRetailService(s => s.ImportIQRetailOrders(DateTime.Now));
                    break;
                case "Palladium":
                    if (ServiceConfiguration.OrderIntegrationType == "SalesOrders")
                    {
                        // The setting is mapped to the same "Order" and "Invoice" kinds as in
                        // TestOrders; any other value again imports nothing.
                        CallPalladiumService(s => s.ImportPalladSalesDocumentsViaTextFile(DateTime.Now, "Order"));
                    }
                    else if (ServiceConfiguration.OrderIntegrationType == "SalesInvoices")
                    {
                        CallPalladiumService(s => s.ImportPalladSalesDocumentsViaTextFile(DateTime.Now, "Invoice"));
                    }
                    break;
                default:
                    throw new InvalidOperationException("This method is not supported by the currently configured ERP Type");
            }
        }

        /// <summary>
        /// Palladium quotes use the same ImportPalladiumSalesDocuments call as orders, with "Quote"
        /// as the document kind.
        /// </summary>
        void TestQuotes()
        {
            switch (ServiceConfiguration.ERPType)
            {
                case "IQRetail":
                    CallIQRetailService(s => s.ImportIQRetailQuotes(DateTime.Now));
                    break;
                case "Palladium":
                    CallPalladiumService(s => s.ImportPalladiumSalesDocuments(DateTime.Now, "Quote"));
                    break;
                default:
                    throw new InvalidOperationException("This method is not supported by the currently configured ERP Type");
            }
        }

        /// <summary>
        /// This method, the two text quote methods and the two credit-note methods are all
        /// Palladium only. They differ only in the document kind string and in whether the database
        /// import or its ViaTextFile variant is called.
        /// </summary>
        void TestQuotesFreehand()
        {
            if (ServiceConfiguration.ERPType == "Palladium")
            {
                CallPalladiumService(s => s.ImportPalladiumSalesDocuments(DateTime.Now, "FreehandQuote"));
            }
            else
                throw new InvalidOperationException("This method is not supported by the currently configured ERP Type");
        }

        void TestTextQuotes()
        {
            if (ServiceConfiguration.ERPType == "Palladium")
            {
                CallPalladiumService(s => s.ImportPalladSalesDocumentsViaTextFile(DateTime.Now, "Quote"));
            }
            else
                throw new InvalidOperationException("This method is not supported by the currently configured ERP Type");
        }

        void TestTextQuotesFreehand()
        {
            if (ServiceConfiguration.ERPType == "Palladium")
            {
                CallPalladiumService(s => s.ImportPalladSalesDocumentsViaTextFile(DateTime.Now, "FreehandQuote"));
            }
            else
                throw new InvalidOperationException("This method is not supported by the currently configured ERP Type");
        }

        /// <summary>
        /// Credit notes are passed as kind "CreditNote" to the same Palladium import used for
        /// orders and quotes.
        /// </summary>
        void TestCreditNotes()
        {
            if (ServiceConfiguration.ERPType == "Palladium")
            {
                CallPalladiumService(s => s.ImportPalladiumSalesDocuments(DateTime.Now, "CreditNote"));
            }
            else
                throw new InvalidOperationException("This method is not supported by the currently configured ERP Type");
        }

        void TestTextCreditNotes()
        {
            if (ServiceConfiguration.ERPType == "Palladium")
            {
                CallPalladiumService(s => s.ImportPalladSalesDocumentsViaTextFile(DateTime.Now, "CreditNote"));
            }
            else
                throw new InvalidOperationException("This method is not supported by the currently configured ERP Type");
        }

        /// <summary>
        /// Runs the stock level export of each ERP type; Pastel and unknown types throw.
        /// </summary>
        void TestStockLevels()
        {
            switch (ServiceConfiguration.ERPType)
            {
                case "IQRetail":
                    CallIQRetailService(s => s.ExportIQRetailStockLevels(DateTime.Now));
                    break;
                case "Syspro":
                    CallSysproService(s => s.ExportSysproStockLevels(DateTime.Now));
                    break;
                case "Palladium":
                    CallPalladiumService(s => s.ExportPalladiumStockLevels(DateTime.Now));
                    break;
                default:
                    throw new InvalidOperationException("This method is not supported by the currently configured ERP Type");
            }
        }

        /// <summary>
        /// IQRetail only; the deal exports below follow the same single-type pattern.
        /// </summary>
        void TestDealsByGroupDepartment()
        {
            if (ServiceConfiguration.ERPType == "IQRetail")
            {
                CallIQRetailService(s => s.ExportIQRetailDealsByGroupDepartment(DateTime.Now));
            }
            else
                throw new InvalidOperationException("This method is not supported by the currently configured ERP Type");
        }

        void TestDealsByGroupProduct()
        {
            if (ServiceConfiguration.ERPType == "IQRetail")
            {
                CallIQRetailService(s => s.ExportIQRetailDealsByGroupProduct(DateTime.Now));
            }
            else
                throw new InvalidOperationException("This method is not supported by the currently configured ERP Type");
        }

        void TestDealsByDebtorProduct()
        {
            if (ServiceConfiguration.ERPType == "IQRetail")
            {
                CallIQRetailService(s => s.ExportIQRetailDealsByDebtorProduct(DateTime.Now));
            }
            else
                throw new InvalidOperationException("This method is not supported by the currently configured ERP Type");
        }

        void TestDealsByDebtorDepartment()
        {
            if (ServiceConfiguration.ERPType == "IQRetail")
            {
                CallIQRetailService(s => s.ExportIQRetailDealsByDebtorDepartment(DateTime.Now));
            }
            else
                throw new InvalidOperationException("This method is not supported by the currently configured ERP Type");
        }

        void TestDealsItemized()
        {
            if (ServiceConfiguration.ERPType == "IQRetail")
            {
                CallIQRetailService(s => s.ExportIQRetailDealsItemized(DateTime.Now));
            }
            else
                throw new InvalidOperationException("This method is not supported by the currently configured ERP Type");
        }

        /// <summary>
        /// Runs the SQL-query export, which only the IQRetail scheduled action offers.
        /// </summary>
        void TestSQL()
        {
            if (ServiceConfiguration.ERPType == "IQRetail")
            {
                CallIQRetailService(s => s.ExportIQRetailSQLQuery(DateTime.Now));
            }
            else
                throw new InvalidOperationException("This method is not supported by the currently configured ERP Type");
        }

        /// <summary>
        /// Each ERP type's steps run inside one lambda, so they share one scheduled-action object.
        /// The helper's catch also ends the whole sequence at the first failing step: an exception
        /// from ExportIQRetailStock, for example, means stock levels and the order import are never
        /// attempted.
        /// </summary>
        void TestAll()
        {
            switch (ServiceConfiguration.ERPType)
            {
                case "IQRetail":
                    // DateTime.Now is read afresh for each step, so the steps receive slightly
                    // different timestamps.
                    CallIQRetailService(s =>
                    {
                        // Test that we can read the customers table
                        s.ExportIQRetailDebtors(DateTime.Now);
                        // Test that we can read the stock table
                        s.ExportIQRetailStock(DateTime.Now);
                        // Test that we can read the stock level table
                        s.ExportIQRetailStockLevels(DateTime.Now);
                        // Test that we can add a sales order
                        s.ImportIQRetailOrders(DateTime.Now);
                    });
                    break;
                case "Syspro":
                    CallSysproService(s =>
                    {
                        // Test that we can read the AR
                        s.ExportSysproDebtors(DateTime.Now);
                        // Test that we can read the Stock
                        s.ExportSysproStock(DateTime.Now);
                        // Test that we can read the Stock Level
                        s.ExportSysproStockLevels(DateTime.Now);
                        // Test that we can add a sales order
                        s.ImportSysproOrders(DateTime.Now);
                    });
                    break;
                case "Pastel":
                    // Pastel has a single combined export, the same one TestSetup runs for Pastel.
                    CallPastelService(s =>
                    {
                        s.ExportPastelAll();
                    });
                    break;
                case "Palladium":
                    // Unlike the IQRetail and Syspro branches, Palladium's run only exports; no
                    // import is attempted.
                    CallPalladiumService(s =>
                    {
                        s.ExportPalladiumDebtors(DateTime.Now);
                        s.ExportPalladiumStock(DateTime.Now);
                        s.ExportPalladiumStockLevels(DateTime.Now);
                        s.ExportPalladiumSalesInvoices(DateTime.Now);
                        s.ExportPalladiumSalesOrders(DateTime.Now);
                    });
                    break;
                default:
                    throw new InvalidOperationException("This method is not supported by the currently configured ERP Type");
            }
        }

        /// <summary>
        /// Helper method to calculate SHA1 for config files
        /// </summary>
        /// <param name="message">The message to calculate</param>
        void CalculateSha1(String message)
        {
            // Output goes to Trace rather than Console, so where it appears depends on the
            // configured trace listeners. Both the input text and its hash are written.
            var service = new IQAPI();
            Trace.WriteLine("SHA1: " + message);
            Trace.WriteLine(service.GetSha1(message));
        }

        /// <summary>
        /// Attaches to the parent console directly instead of going through OpenConsole. Each ERP
        /// type gets its own list, and an ERPType matching none of the four prints nothing.
        /// </summary>
        void ShowUsage()
        {
            AttachConsole(-1);
            if (ServiceConfiguration.ERPType == "IQRetail")
            {
                Console.WriteLine("BrimeRo command arg1 arg2");
                Console.WriteLine();
                Console.WriteLine("/service - Run from command line as normal exe");
                Console.WriteLine("  /cmd\t\tLog to the command window");
                Console.WriteLine("  /newcmd\tOpen a new command window");
                Console.WriteLine();
                Console.WriteLine("/install - Install the service");
                Console.WriteLine();
                Console.WriteLine("/uninstall - Remove the service. It must be stopped before trying to uninstall");
                Console.WriteLine();
                Console.WriteLine("/testsetup - Test communication with IQ Retail and configuration file reading");
                Console.WriteLine("             Will only test security permissions if run under the same account as the service");
                Console.WriteLine();
                Console.WriteLine("/sha1 - Generate a password hash for configuration files");
                Console.WriteLine("  password\tThe password to hash");
                Console.WriteLine();
                Console.WriteLine("/customers - Do a customers export");
                Console.WriteLine();
                Console.WriteLine("/products - Do a products export");
                Console.WriteLine();
                Console.WriteLine("/productpictures - Do a product pictures export");
                Console.WriteLine();
                Console.WriteLine("/sqlexports - Exports results from all SQL queries in the SQL file stipulated in the Service Configuration");
                Console.WriteLine();
                Console.WriteLine("/orders - Do an orders import");
                Console.WriteLine();
                Console.WriteLine("/sales - Do an orders export");
                Console.WriteLine();
                Console.WriteLine("/stockLevels - Do a stock levels export");
                Console.WriteLine();
                Console.WriteLine("/dealsbygd - Export deals by group department");
                Console.WriteLine();
                Console.WriteLine("/dealsbygp - Export deals by group product");
                Console.WriteLine();
                Console.WriteLine("/dealsbydp - Export deals by debtor product");
                Console.WriteLine();
                Console.WriteLine("/dealsbydd - Export deals by debtor department");
                Console.WriteLine();
                Console.WriteLine("/all - Do all exports and imports");
            }
            else if (ServiceConfiguration.ERPType == "Palladium")
            {
                Console.WriteLine("BrimeRo command arg1 arg2");
                Console.WriteLine();
                Console.WriteLine("/service - Run from command line as normal exe");
                Console.WriteLine("  /cmd\t\tLog to the command window");
                Console.WriteLine("  /newcmd\tOpen a new command window");
                Console.WriteLine();
                Console.WriteLine("/install - Install the service");
                Console.WriteLine();
                Console.WriteLine("/uninstall - Remove the service. It must be stopped before trying to uninstall");
                Console.WriteLine();
                Console.WriteLine("/customers - Do a customers export");
                Console.WriteLine();
                Console.WriteLine("/products - Do a products export");
                Console.WriteLine();
                Console.WriteLine("/orders - Do an orders import");
                Console.WriteLine();
                Console.WriteLine("/quotes - Do an quotes import");
                Console.WriteLine();
                Console.WriteLine("/quotesfreehand - Do an freehand quotes import");
                Console.WriteLine();
                Console.WriteLine("/creditnotes - Do an credit notes import");
                Console.WriteLine();
                Console.WriteLine("/sales - Do an orders export");
                Console.WriteLine();
                Console.WriteLine("/stockLevels - Do a stock levels export");
                Console.WriteLine();
                Console.WriteLine("/salesreps - Do a sales rep export");
                Console.WriteLine();
                Console.WriteLine("/all - Do all exports and imports");
            }
            else if (ServiceConfiguration.ERPType == "Syspro")
            {
                Console.WriteLine("BrimeRo command arg1 arg2");
                Console.WriteLine();
                Console.WriteLine("/service - Run from command line as normal exe");
                Console.WriteLine("  /cmd\t\tLog to the command window");
                Console.WriteLine("  /newcmd\tOpen a new command window");
                Console.WriteLine();
                Console.WriteLine("/install - Install the service");
                Console.WriteLine();
                Console.WriteLine("/uninstall - Remove the service. It must be stopped before trying to uninstall");
                Console.WriteLine();
                Console.WriteLine("/customers - Do a customers export");
                Console.WriteLine();
                Console.WriteLine("/products - Do a products export");
                Console.WriteLine();
                Console.WriteLine("/orders - Do an orders import");
                Console.WriteLine();
                Console.WriteLine("/allSales - Do an orders export");
                Console.WriteLine();
                Console.WriteLine("/stockLevels - Do a stock levels export");
                Console.WriteLine();
                Console.WriteLine("/all - Do all exports and imports");
            }
            else if (ServiceConfiguration.ERPType == "Pastel")
            {
                Console.WriteLine("BrimeRo command arg1 arg2");
                Console.WriteLine();
                Console.WriteLine("/service - Run from command line as normal exe");
                Console.WriteLine("  /cmd\t\tLog to the command window");
                Console.WriteLine("  /newcmd\tOpen a new command window");
                Console.WriteLine();
                Console.WriteLine("/install - Install the service");
                Console.WriteLine();
                Console.WriteLine("/uninstall - Remove the service. It must be stopped before trying to uninstall");
                Console.WriteLine();
                Console.WriteLine("/all - Do all exports and imports");
            }
        }

        /// <summary>
        /// A new IQRetailScheduledAction is created for each call, so nothing carries over between
        /// Test methods. It is built before the try, so its constructor is outside these catch
        /// clauses.
        /// </summary>
        void CallIQRetailService(Action<IQRetailScheduledAction> serviceAction)
        {
            var action = new IQRetailScheduledAction();
            try
            {
                serviceAction(action);
                // Flushing after success writes the action's buffered trace output before control
                // returns to the Test method.
                Trace.Flush();
            }
            catch (IQAPIException ex)
            {
                // An IQAPIException is logged and the method returns normally, so the caller
                // carries on as if the call had succeeded.
                Trace.WriteLine(ex.ToString());
                Trace.Flush();
            }
            catch (DllNotFoundException)
            {
                Trace.WriteLine("IQEntAPI.dll not found.");
                Trace.WriteLine("Is the application in the IQEnterprise folder?");
                Trace.Flush();
                // A missing native ERP library would make every later IQRetail call fail too, so
                // the process exits with code 1. Environment.Exit skips the rest of Main,
                // including its closing trace lines.
                Environment.Exit(1);
            }
            catch (Exception ex)
            {
                // Catch clauses run from specific to general. This last one logs any other
                // exception with FormatForLog and returns normally.
                Trace.WriteLine("Other error");
                Trace.WriteLine(ex.FormatForLog());
                Trace.Flush();
            }
        }

        void CallPalladiumService(Action<PalladiumScheduledAction> serviceAction)
        {
            // A new action per call, created outside the try, as in CallIQRetailService.
            var action = new PalladiumScheduledAction();
            try
            {
                serviceAction(action);
                Trace.Flush();
            }
            catch (FileNotFoundException)
            {
                // Any FileNotFoundException from the action is treated as PallIntegration.dll
                // being absent and ends the process with code 1, whichever file was actually
                // missing.
                Trace.WriteLine("PallIntegration.dll not found.");
                Trace.WriteLine("Is the application in the correct folder?");
                Trace.Flush();
                Environment.Exit(1);
            }
            catch (Exception ex)
            {
                // Any other Palladium failure is logged and the method returns, so the caller's
                // next step still runs.
                Trace.WriteLine("Other error");
                Trace.WriteLine(ex.FormatForLog()); 
                Trace.Flush();
            }
        }

        /// <summary>
        /// This helper has no exit path: every failure is logged and the method returns.
        /// </summary>
        void CallSysproService(Action<SysproScheduledAction> serviceAction)
        {
            var action = new SysproScheduledAction();
            try
            {
                serviceAction(action);
                Trace.Flush();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Other error");
                Trace.WriteLine(ex.FormatForLog());
                Trace.Flush();
            }
        }

        void CallPastelService(Action<PastelScheduledAction> serviceAction)
        {
            // Deleting TextWriterOutput.log in the current working directory comes first inside
            // the try. File.Delete does nothing when the file does not exist, but if the delete
            // fails for another reason, such as the file being in use, the catch below runs and
            // the Pastel action is skipped.
            var action = new PastelScheduledAction();
            try
            {
                // Deleting the TextWriterOutput file
                File.Delete(Path.Combine(Directory.GetCurrentDirectory(), "TextWriterOutput.log"));
                serviceAction(action);
                Trace.Flush();
            }
            catch (Exception ex)
            {
                // Any failure, from the delete or from the action, is logged with FormatForLog and
                // the method returns normally.
                Trace.WriteLine("Some Error Occurred");
                Trace.WriteLine(ex.FormatForLog());
                Trace.Flush();
            }
        }

    }
}
