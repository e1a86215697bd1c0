/*
 * Runs the update service against a feed folder served over HTTP. The constructor copies the stub
 * installer into that folder and hashes it. Start writes feed.json with a version, an installer
 * URL and a checksum, then launches the service set to check every second. The tests then follow
 * the service's log, and read the InstallerArgs file as the command line the installer was run
 * with.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using Xunit;

namespace CAPI.Tests
{
    /// <summary>The feed based update service under mono-service, against a feed served here.</summary>
    public class AutoUpdateServiceTests : IDisposable
    {
        private const string Installer = "Setup-2.0.0-1.exe"; // a build number after a dash is not a version part
        private readonly string _feed = Programs.NewFolder();
        private readonly string _url;
        private readonly string _checksum;
        private readonly HttpListener _server;

        public AutoUpdateServiceTests()
        {
            var installer = Path.Combine(_feed, Installer);
            File.Copy(Path.Combine(Programs.Output("stubs/FakeInstaller"), "FakeInstaller.exe"), installer);
            // Base64 (not base64url) SHA-256 of the installer's bytes, the form the feed's
            // Checksum field carries.
            _checksum = Convert.ToBase64String(SHA256.Create().ComputeHash(File.ReadAllBytes(installer)));
            _server = Programs.Serve(_feed, out _url);
        }

        public void Dispose() => _server.Close();

        [Fact]
        public void NewerVersionIsDownloadedAndInstalledSilently()
        {
            // 2.0.0 counts as newer for the service here, unlike 1.2.3 in the next test, so it
            // downloads and installs.
            using (var service = Start("2.0.0", _checksum))
            {
                Assert.True(Programs.WaitFor(() => File.Exists(service.InstallerArgs)));
                Assert.StartsWith("/VERYSILENT /SUPPRESSMSGBOXES", File.ReadAllText(service.InstallerArgs));
                service.Entry("Downloading update: " + _url + Installer);
            }
        }

        [Fact]
        public void WrongChecksumOlderFeedAndRunningAppInstallNothing()
        {
            using (var service = Start("2.0.0", Convert.ToBase64String(new byte[32])))
            {
                // The checksum does not match the download, so the service rejects it; i marks
                // where later log searches start.
                var i = service.Entry("had an incorrect hash");

                // A feed version that is not newer downloads nothing, and the bad download is gone.
                WriteFeed("1.2.3", _checksum);
                // Searching from the log's current end skips check cycles that began before the
                // 1.2.3 feed was written.
                var begin = service.Entry("Beginning update check.", service.Log.Count);
                i = service.Entry("Ending update check.", begin);
                Assert.DoesNotContain(service.Log.Skip(begin).Take(i - begin), e => e.Contains("Downloading"));
                Assert.False(File.Exists(Path.Combine(service.Folder, "tmp", "Offline Surveys", Installer)));
                Assert.False(File.Exists(service.InstallerArgs));

                // While OfflineSurveys runs, the installer waits; one that the temp folder's cleanup removes is downloaded again.
                var app = Path.Combine(service.Folder, "OfflineSurveys");
                File.Copy("/bin/sleep", app);
                using (var running = Process.Start(app, "60"))
                {
                    // With the right checksum and 2.0.0 again, the next check downloads a valid
                    // installer, which must wait on the running app.
                    WriteFeed("2.0.0", _checksum);
                    i = service.Entry("App is already running, waiting to apply update.", i);
                    Assert.False(File.Exists(service.InstallerArgs));
                    File.Delete(Path.Combine(service.Folder, "tmp", "Offline Surveys", Installer));
                    running.Kill();
                }
                // Killing the process lets the service install, so the InstallerArgs file finally
                // appears.
                service.Entry("Installing update.", i);
                Assert.True(Programs.WaitFor(() => File.Exists(service.InstallerArgs)));
            }
        }

        private ServiceRun Start(string version, string checksum)
        {
            WriteFeed(version, checksum);
            return new ServiceRun("src/CAPI.AutoUpdates", "Capi.Windows.AutoUpdates.exe", new Dictionary<string, string>
            {
                ["UpdateCheckUrl"] = _url + "feed.json",
                ["UpdateInterval"] = "00:00:01"
            });
        }

        /// <summary>
        /// For version 2.0.0 this writes
        /// [{"JsonVersion":1,"AppVersion":"2.0.0","URL":"&lt;_url&gt;Setup-2.0.0-1.exe","Checksum":"&lt;checksum&gt;"}],
        /// with _url joined straight to the installer name.
        /// </summary>
        private void WriteFeed(string version, string checksum) => File.WriteAllText(Path.Combine(_feed, "feed.json"),
            $"[{{\"JsonVersion\":1,\"AppVersion\":\"{version}\",\"URL\":\"{_url}{Installer}\",\"Checksum\":\"{checksum}\"}}]");
    }
}
