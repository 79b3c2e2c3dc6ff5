/*
 * Entry-point logic for a service executable, chosen by the first command-line argument. With no
 * arguments the Services are handed to the service control manager. /install and /uninstall run
 * the .NET installer on the entry assembly. /service and any other first argument go to
 * overridable handlers, and their exceptions are printed to a console. Derived classes supply the
 * services and the handling of custom arguments.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;

using LorraRex.Core.Operations;
using LorraRex.Core.Support.Extensions;

namespace LorraRex.Core.Service
{
    public abstract class ServiceMain
    { 
        #region DoAction

        protected void DoAction(string[] args)
        {
            if (args.Length == 0)
            {
                ServiceBase.Run(Services);
            }
            else
            {
                // The first argument is matched case-sensitively, unlike the console flags in
                // OpenConsole.
                switch (args[0])
                {
                    case "/uninstall":
                        // For args {"/uninstall", "/LogFile=x"} the installer receives {"/u",
                        // "/LogFile=x", entry assembly path}.
                        RunInstaller(args, "/u");
                        break;

                    // Install and uninstall failures are not caught here.
                    case "/install":
                        RunInstaller(args);
                        break;

                    case "/service":
                        try
                        {
                            RunServiceAsStandaloneExe(args);
                        }
                        catch (Exception e)
                        {
                            HandleCmdException(e);
                        }
                        break;

                    default:
                        try
                        {
                            RunWithCustomArguments(args);
                        }
                        catch (Exception e)
                        {
                            HandleCmdException(e);
                        }
                        break;
                }
            }
        }

        protected abstract void RunWithCustomArguments(string[] args);

        #endregion DoAction

        protected abstract ServiceBase[] Services { get; }

        /// <summary>
        /// By default this only opens a console as the flags request and runs no service.
        /// </summary>
        protected virtual void RunServiceAsStandaloneExe(string[] args)
        {
            OpenConsole(args);
        }

        /// <summary>
        /// /newcmd always allocates a new console. /cmd attaches to the parent process's console
        /// (pid -1) and allocates a new one if that fails. The result tells whether a console was
        /// requested, not whether creating it succeeded.
        /// </summary>
        protected static bool OpenConsole(string[] args)
        {
            var newConsole = args.Contains("/newcmd", StringComparer.InvariantCultureIgnoreCase);
            var attachConsole = args.Contains("/cmd", StringComparer.InvariantCultureIgnoreCase);

            if (newConsole)
            {
                AllocConsole();
                return true;
            }
            else if (attachConsole)
            {
                if (!AttachConsole(-1))
                {
                    AllocConsole();
                }
                return true;
            }

            return false;
        }

        private static void RunInstaller(string[] args, params string[] installerParams)
        {
            using (Operation.CreateOperationFor(System.Threading.Thread.CurrentPrincipal))
            {
                var parameters = new List<string>(installerParams);
                for (var i = 1; i < args.Length; i++)
                {
                    parameters.Add(args[i]);
                }
                // The entry assembly path goes last, after any extra arguments.
                parameters.Add(Assembly.GetEntryAssembly().Location);

                ManagedInstallerClass.InstallHelper(parameters.ToArray());
            }
        }

        private void HandleCmdException(Exception e)
        {
            // Attaches or allocates only when no console is present, so an existing console is
            // reused.
            if (!HasConsole)
            {
                if (!AttachConsole(-1))
                {
                    AllocConsole();
                }
            }
            Console.WriteLine(e.FormatForLog());
        }

        [DllImport("kernel32.dll")]
        static extern bool AllocConsole();

        [DllImport("kernel32.dll")]
        static extern bool AttachConsole(int pid);

        /// <summary>
        /// Probes for a console by reading WindowHeight, which throws when none is attached.
        /// </summary>
        private static bool HasConsole
        {
            get
            {
                try
                {
                    var h = Console.WindowHeight;
                    return true;
                }
                catch 
                { 
                    return false; 
                }
            }
        }
    }
}
