/*
 * Installer that takes the Windows service's name from configuration before installing or
 * uninstalling it, then logs the result.
 */
using System.Collections;
using System.ServiceProcess;

using LorraRex.Core.Configuration;
using LorraRex.Core.Service.Logging;

namespace LorraRex.Core.Service
{
    public partial class ServiceInstaller : System.Configuration.Install.Installer
    {
        private const string LogTag = "ServiceInstaller";

        public override void Install(IDictionary stateSaver)
        {
            SetInstallerProperties();

            base.Install(stateSaver);

            ServiceLogger.Log.Info(LogTag, "Service installed.");
        }

        public override void Uninstall(IDictionary savedState)
        {
            // Uninstall sets the same properties so the service is found under the configured
            // name.
            SetInstallerProperties();
            
            base.Uninstall(savedState);

            ServiceLogger.Log.Info(LogTag, "Service uninstalled.");
        }

        protected virtual void SetInstallerProperties()
        {
            // ServiceDescription becomes the display name, not the service description text.
            Installer.ServiceName = ServiceConfiguration.ServiceName;
            Installer.DisplayName = ServiceConfiguration.ServiceDescription;
        }
    }
}
