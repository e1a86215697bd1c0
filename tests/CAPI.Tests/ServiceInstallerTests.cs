/*
 * Runs the service manager and the service installer under Mono against a fresh folder, and checks
 * each one's two refusals in order: first the missing service exe, then, once an exe is present,
 * an argument that is neither --install nor --uninstall. The manager prints to its output. The
 * installer writes to an event log, which MONO_EVENTLOG_TYPE redirects into a local folder that is
 * read back entry by entry.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace CAPI.Tests
{
    public class ServiceInstallerTests
    {
        [Fact]
        public void ServiceManagerReportsMissingExeThenUsage()
        {
            var manager = Path.Combine(Programs.Output("src/CAPI.ServiceManager"), "CAPI.ServiceManager.exe");
            var folder = Programs.NewFolder();

            Assert.Contains("The service exe is missing!", Programs.RunMono(manager, "--install", folder));

            // With the exe placed, the second run gets past the missing-exe check and reaches the
            // argument check.
            File.Copy(Path.Combine(Programs.Output("src/CAPI.AutoUpdates"), "Capi.Windows.AutoUpdates.exe"),
                Path.Combine(folder, "Capi.Windows.AutoUpdates.exe"));
            Assert.Contains("Invalid argument, use --install or --uninstall", Programs.RunMono(manager, "--start", folder));
        }

        [Fact]
        public void InstallerLogsMissingExeThenUsage()
        {
            var folder = Programs.NewFolder();
            var installer = Path.Combine(folder, "CapiUpdater.Installer.exe");
            File.Copy(Path.Combine(Programs.Output("src/BRASATEC.Desktop.Services.CapiUpdater.Installer"), "CapiUpdater.Installer.exe"), installer);
            var events = Path.Combine(folder, "events");
            var env = new Dictionary<string, string> { ["MONO_EVENTLOG_TYPE"] = "local:" + events };

            Programs.RunMono(installer, "--install", folder, env);
            Assert.Contains("The service exe is missing: " + Path.Combine(folder, "CapiUpdater.exe"), Programs.EventLog(events)[0]);

            // An empty file is enough here. The second entry is read at index 1 because the first
            // run's entry stays at index 0.
            File.WriteAllText(Path.Combine(folder, "CapiUpdater.exe"), "");
            Programs.RunMono(installer, "", folder, env);
            Assert.Contains("Invalid argument: . Use --install or --uninstall.", Programs.EventLog(events)[1]);
        }
    }
}
