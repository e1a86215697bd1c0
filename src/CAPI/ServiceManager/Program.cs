/*
 * Installs or removes a Windows service whose executable must sit in the current working
 * directory, with the first command-line argument choosing the action. Installing first deletes a
 * legacy service through sc.exe, then registers the executable with the .NET installer and starts
 * it. Uninstalling happens only if the service exists: a running service is stopped first, then
 * unregistered. Main sets the shared static executable path before calling any helper, and the
 * helpers read it.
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
    class Program
    {
        const string InstallArg = "--install";
        const string UninstallArg = "--uninstall";
        const string serviceExeName = "CAPI.AutoUpdates.exe";
        static string serviceFullPath;

        static void Main(string[] args)
        {
            // Only the first argument counts, trimmed and lowercased, so " --INSTALL" matches;
            // with no arguments arg is null and falls to the default case.
            var arg = args.FirstOrDefault()?.Trim()?.ToLowerInvariant();

            // The path is resolved against the current directory rather than this program's own
            // folder, so the tool must be run from the folder holding the service executable.
            serviceFullPath = Path.Combine(Environment.CurrentDirectory, serviceExeName);

            if (!File.Exists(serviceFullPath))
            {
                Console.WriteLine("The service exe is missing!");
                return;
            }

            switch (arg)
            {
                case InstallArg:
                    // The exit code of the delete is not checked, so installation continues
                    // whether or not the legacy service existed.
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

        static void InstallAndStart()
        {
            // InstallHelper runs the installer classes inside the service executable; if it
            // throws, the start below never runs.
            ManagedInstallerClass.InstallHelper(new[] { serviceFullPath });

            using (var controller = new ServiceController(SharedUtils.WindowsServiceName))
            {
                controller.Start();
                // A service that does not report Running within 30 seconds makes WaitForStatus
                // throw instead of blocking forever.
                controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
        }

        static void DeleteLegacyService()
        {
            var startInfo = new ProcessStartInfo("sc.exe", "delete OfflineSurveysAutoUpdate")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            Process.Start(startInfo).WaitForExit();
        }

        static void StopAndUninstall()
        {
            if (IsInstalled())
            {
                using (var controller = new ServiceController(SharedUtils.WindowsServiceName))
                {
                    if (controller.Status == ServiceControllerStatus.Running)
                    {
                        controller.Stop();
                        // With no timeout given, this waits until the service reports Stopped.
                        controller.WaitForStatus(ServiceControllerStatus.Stopped);
                    }
                }

                // Unregistering comes after the stop wait, so a running service is already stopped
                // when it is removed.
                ManagedInstallerClass.InstallHelper(new[] { "/u", serviceFullPath });
            }
        }

        static bool IsInstalled()
        {
            using (var controller = new ServiceController(SharedUtils.WindowsServiceName))
            {
                try
                {
                    // Reading Status queries the service control manager, and any exception is
                    // taken to mean that no service by that name is registered.
                    var _ = controller.Status;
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
