/*
 * Registers the updater as a Windows service at install time: the process installer sets the
 * account and the service installer sets its name and start mode.
 */
using System.Configuration.Install;
using System.ServiceProcess;
using System.ComponentModel;
using CAPI.Shared;

namespace CAPI.AutoUpdates
{
    /// <summary>
    /// Installs the service as a Windows Service
    /// </summary>
    [RunInstaller(true)]
    public class WindowsServiceInstaller : Installer
    {
        public WindowsServiceInstaller()
        {
            //Windows Service installer
            ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();
            // Installers the service launches run under this account too.
            processInstaller.Account = ServiceAccount.LocalSystem;

            //installer for System service installs
            ServiceInstaller serviceInstaller = new ServiceInstaller();
            // Same shared value the updater assigns to ServiceName, so the registered and running
            // names agree.
            serviceInstaller.ServiceName = SharedUtils.WindowsServiceName;
            serviceInstaller.DisplayName = SharedUtils.WindowsServiceName;
            serviceInstaller.Description = "Ensures that Valletec Software Offline Survey stays up to date.";
            // The service starts at boot, so update checks need no user sign-in.
            serviceInstaller.StartType = ServiceStartMode.Automatic;

            //Add installers
            Installers.Add(processInstaller);
            Installers.Add(serviceInstaller);
        }
    }
}
