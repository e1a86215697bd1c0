/*
 * Console installer that registers or removes the CapiUpdater.exe Windows service next to it,
 * chosen by the first command-line argument, and records each step in the Application event log
 * under one source. Main creates that source if absent, stores the exe path in the shared static
 * field, and only then dispatches, so InstallAndStart and StopAndUninstall rely on that field
 * being set first. Failures inside the dispatch are logged and then rethrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Configuration.Install;
using System.ServiceProcess;

namespace BRASATEC.Desktop.Services.CapiUpdater.Installer
{
    class Program
    {
        private const string InstallArg = "--install";
        private const string UninstallArg = "--uninstall";
        private const string ServiceExeName = "CapiUpdater.exe";
        /// <summary>
        /// Written once by Main before either helper runs; both helpers pass it to
        /// ManagedInstallerClass.
        /// </summary>
        private static string _serviceFullPath;

        static void Main(string[] args)
        {
            // Ensure the event source exists
            if (!EventLog.SourceExists("OfflineSurveysAutoUpdate"))
            {
                EventLog.CreateEventSource("OfflineSurveysAutoUpdate", "Application");
            }

            // Resolve the service path relative to the installer location
            _serviceFullPath = Path.Combine(AppContext.BaseDirectory, ServiceExeName);
            // A missing exe is logged and Main returns normally without throwing.
            if (!File.Exists(_serviceFullPath))
            {
                EventLog.WriteEntry("OfflineSurveysAutoUpdate", $"The service exe is missing: {_serviceFullPath}", EventLogEntryType.Error);
                return;
            }

            try
            {
                // Only the first argument counts, trimmed and lower-cased, so " --INSTALL "
                // matches InstallArg. With no arguments arg is null and the default branch logs
                // "Invalid argument: ." without throwing.
                var arg = args.FirstOrDefault()?.Trim().ToLowerInvariant();

                switch (arg)
                {
                    case InstallArg:
                        EventLog.WriteEntry("OfflineSurveysAutoUpdate", "Starting installation process.", EventLogEntryType.Information);
                        InstallAndStart();
                        EventLog.WriteEntry("OfflineSurveysAutoUpdate", "Installation completed successfully.", EventLogEntryType.Information);
                        break;
                    case UninstallArg:
                        EventLog.WriteEntry("OfflineSurveysAutoUpdate", "Starting uninstallation process.", EventLogEntryType.Information);
                        StopAndUninstall();
                        EventLog.WriteEntry("OfflineSurveysAutoUpdate", "Uninstallation completed successfully.", EventLogEntryType.Information);
                        break;
                    default:
                        EventLog.WriteEntry("OfflineSurveysAutoUpdate", $"Invalid argument: {arg}. Use --install or --uninstall.", EventLogEntryType.Error);
                        break;
                }
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("OfflineSurveysAutoUpdate", $"An error occurred: {ex.Message}", EventLogEntryType.Error);
                // Rethrowing keeps the original stack trace and leaves the exception unhandled, so
                // the process ends with a failure instead of looking successful.
                throw;
            }
        }

        private static void InstallAndStart()
        {
            // Install the service
            ManagedInstallerClass.InstallHelper(new[] { _serviceFullPath });

            // Start the service
            using (var sc = new ServiceController("OfflineSurveysAutoUpdate"))
            {
                sc.Start();
                // A service that does not reach Running within 30 seconds makes WaitForStatus
                // throw, so the failure is logged and reported instead of blocking forever.
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }

            EventLog.WriteEntry("OfflineSurveysAutoUpdate", "Service installed and started successfully.", EventLogEntryType.Information);
        }

        private static void StopAndUninstall()
        {
            // Stop the service if it's running
            bool IsInstalled()
            {
                // Reading Status queries the service control manager, and any exception from that
                // is taken to mean no service with this name is installed.
                try
                {
                    using (var sc = new ServiceController("OfflineSurveysAutoUpdate"))
                    {
                        var _ = sc.Status; // Access the status to check installation
                        return true;
                    }
                }
                catch
                {
                    return false;
                }
            }
            // When the service is not found, nothing is stopped or uninstalled, yet Main still
            // writes its completion entry.
            if (IsInstalled())
            {
                using (var sc = new ServiceController("OfflineSurveysAutoUpdate"))
                {
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        sc.Stop();
                        // Unlike the start in InstallAndStart, this wait has no time limit and
                        // returns only once the service reports Stopped.
                        sc.WaitForStatus(ServiceControllerStatus.Stopped);
                    }
                }

                // Uninstall the service
                ManagedInstallerClass.InstallHelper(new[] { "/u", _serviceFullPath });
                // Only written when the uninstall call above returns without throwing; an
                // exception from it skips this entry and reaches the catch in Main.
                EventLog.WriteEntry("OfflineSurveysAutoUpdate", "Service stopped and uninstalled successfully.", EventLogEntryType.Information);
            }
        }
    }
}
