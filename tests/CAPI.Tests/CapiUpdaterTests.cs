using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CAPI.Tests
{
    /// <summary>The version checker based update service (CapiUpdater) under mono-service, against the stand-in server.</summary>
    public class CapiUpdaterTests : IDisposable
    {
        private readonly string _root = Programs.NewFolder();
        private readonly string _url = $"http://127.0.0.1:{Programs.FreePort()}/";
        private readonly Process _server;

        public CapiUpdaterTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "files"));
            File.Copy(Path.Combine(Programs.Output("stubs/FakeInstaller"), "FakeInstaller.exe"), Path.Combine(_root, "files", "Setup-2.0.0.exe"));
            _server = Programs.StartStandInServer(new Uri(_url).Port, _root);
        }

        public void Dispose() => _server.Kill();

        [Fact]
        public void NewerVersionIsDownloadedAndSetupRunsWithLog()
        {
            WriteCatalogue("CapiWin", "2.0.0");
            using (var service = Start())
            {
                Assert.True(Programs.WaitFor(() => File.Exists(service.InstallerArgs)));
                var logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OfflineSurveysAutoUpdate", "Logs");
                Assert.StartsWith($"/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS /LOG={logs}/install_",
                    File.ReadAllText(service.InstallerArgs));
                service.Entry("Update installer downloaded to: ");
            }
        }

        [Fact]
        public void NoNewerVersionUnhealthyCheckerAndFailedCheckDownloadNothing()
        {
            WriteCatalogue("CapiWin", "1.2.3");
            using (var service = Start())
            {
                var i = service.Entry("No update available.");

                // An unhealthy version checker is not asked.
                var unhealthy = Path.Combine(_root, "unhealthy");
                File.WriteAllText(unhealthy, "");
                i = service.Entry("No internet connection. Cannot check for updates.", service.Log.Count);
                Assert.DoesNotContain("Sending request to version checker.", service.Log[i]);

                // A failed check logs its message.
                File.Delete(unhealthy);
                WriteCatalogue("OtherApp", "2.0.0");
                service.Entry("Version check failed: 404 Not Found: The app CapiWin is not in the catalogue.", i);
                Assert.DoesNotContain(service.Log, e => e.Contains("Downloading"));
                Assert.False(File.Exists(service.InstallerArgs));
            }
        }

        private ServiceRun Start() => new ServiceRun("src/BRASATEC.Desktop.Services.CapiUpdater", "CapiUpdater.exe", new Dictionary<string, string>
        {
            ["VersionCheckerBaseUrl"] = _url,
            ["HealthCheckUrl"] = _url + "health",
            ["UpdateInterval"] = "00:00:01"
        });

        private void WriteCatalogue(string app, string version) => File.WriteAllText(Path.Combine(_root, "versions.json"),
            $"{{\"{app}\":[{{\"Version\":\"{version}\",\"InstallerUrl\":\"{_url}Setup-{version}.exe\"}}]}}");
    }
}
