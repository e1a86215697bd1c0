/*
 * Installs or uninstalls the Windows service executable found in the current working directory, as
 * chosen by the first argument. Install removes a legacy service through sc.exe, registers the
 * executable with the .NET installer, then starts it; uninstall stops a running service before
 * unregistering it. Main sets the shared executable path that the installer calls read, so it must
 * run first.
 */
using CAPI.Shared;
using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;

namespace CAPI.ServiceManager
{
    internal class Program
    {
        private const string InstallArg = "--install";
        private const string UninstallArg = "--uninstall";
        private const string ServiceExeName = "Capi.Windows.AutoUpdates.exe";

        static private string _serviceFullPath;

        private static void Main(string[] args)
        {
            // Trimmed and lower-cased so "--Install" also matches; with no arguments this is null
            // and falls to the default case.
            var option = args.FirstOrDefault()?.Trim()?.ToLowerInvariant();
            // Resolved against the working directory, not the manager's own folder, so the tool
            // must be launched from the service's folder.
            _serviceFullPath = Path.Combine(Environment.CurrentDirectory, ServiceExeName);

            // Checked before the option, so even an invalid argument reports the missing exe.
            if (!File.Exists(_serviceFullPath))
            {
                Console.WriteLine("The service exe is missing!");
                return;
            }

            switch (option)
            {
                case InstallArg:
                    DeleteLegacyService();
                    InstallAndStart();
                    break;
                case UninstallArg:
                    StopAndUninstall();
                    break;
                default:
                    Console.WriteLine($"Invalid argument, use {InstallArg} or {UninstallArg}");
                    break;
            }
        }

        private static void InstallAndStart()
        {
            ManagedInstallerClass.InstallHelper(new string[] { _serviceFullPath });

            using (var serviceController = new ServiceController(SharedUtils.WindowsServiceName))
            {
                serviceController.Start();
                // A service that does not report Running within 30 seconds makes WaitForStatus
                // throw instead of blocking forever.
                serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
        }

        private static void DeleteLegacyService()
        {
            // The exit code is not checked, so installation continues whether or not the legacy
            // service existed.
            var process = Process.Start(new ProcessStartInfo("sc.exe", "delete OfflineSurveysAutoUpdate")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });
            process.WaitForExit();
        }

        private static void StopAndUninstall()
        {
            // When no such service exists, uninstall does nothing.
            if (IsInstalled())
            {
                using (var serviceController = new ServiceController(SharedUtils.WindowsServiceName))
                {
                    if (serviceController.Status == ServiceControllerStatus.Running)
                    {
                        serviceController.Stop();
                        // With no timeout, this blocks until the service reports Stopped.
                        serviceController.WaitForStatus(ServiceControllerStatus.Stopped);
                    }
                }

                ManagedInstallerClass.InstallHelper(new string[] { "/u", _serviceFullPath });
            }
        }

        private static bool IsInstalled()
        {
            using (var serviceController = new ServiceController(SharedUtils.WindowsServiceName))
            {
                try
                {
                    // Reading Status throws when no service of that name exists, and the catch
                    // turns that into false.
                    var _ = serviceController.Status;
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
