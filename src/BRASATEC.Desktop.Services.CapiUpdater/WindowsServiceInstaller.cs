/*
 * Registers the updater as an automatically starting Windows service running as LocalSystem; its
 * service name comes from Constants, matching the name the service sets at run time.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace BRASATEC.Desktop.Services.CapiUpdater
{
	/// <summary>
	/// RunInstaller(true) lets installation tools find and run this installer class.
	/// </summary>
	[RunInstaller(true)]
	public class WindowsServiceInstaller : Installer
	{
		public WindowsServiceInstaller()
		{
			var processInstaller = new ServiceProcessInstaller
			{
				Account = ServiceAccount.LocalSystem
			};

			var serviceInstaller = new ServiceInstaller
			{
				ServiceName = Constants.WindowsServiceName,
				DisplayName = "Offline Surveys Updater",
				Description = "Ensures that Fabrikam Offline Surveys stays up to date.",
				StartType = ServiceStartMode.Automatic
			};
			Installers.Add(processInstaller);
			Installers.Add(serviceInstaller);
		}
	}
}
