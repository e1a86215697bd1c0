/*
 * Drives the desktop app's settings, network, about, page-logging and log-upload commands through
 * the shared DesktopApp harness. Each test checks the JSON reply and the state behind it: the
 * stored settings, a private field of the resolved REST handler, the app's log file, or the
 * scripts sent to the page. Changes to settings and files are undone in finally blocks because the
 * same app serves the other tests. The upload tests count HideProgressOverlay scripts before
 * calling sendlogs and then wait for that count to rise, since the overlay may be hidden after the
 * reply returns.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using Autofac;
using CAPIDesktop.Interfaces;
using CAPIDesktop.Models.Domain;
using CAPIDesktop.Utils;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CAPI.Tests
{
    /// <summary>The settings page's calls through the bridge of the desktop app; each test leaves the settings as it found them.</summary>
    public class SettingsTests
    {
        /// <summary>
        /// Written back in the save test's finally block, so later tests run with sync and cellular
        /// enabled.
        /// </summary>
        private static readonly object Defaults = new { auto_sync = true, cellular = true, sync_timeout_minutes = 1 };
        /// <summary>
        /// Arguments for sendlogs. The description comes back in the uploaded JSON fields.
        /// </summary>
        private static readonly object LogsArgs = new { description = "It froze", admin_email = "admin@example.org", contact_info = "555-0100" };

        [Fact]
        public void SavedSettingsAreReadBackStoredAndTimeRestHandlerOut()
        {
            var saved = JObject.FromObject(new { auto_sync = false, cellular = false, sync_timeout_minutes = 7 });
            try
            {
                Assert.True((bool)DesktopApp.Execute("savesettings", saved)["success"]);
                Assert.Equal(saved, DesktopApp.Execute("getsettings")["value"]);
                var stored = DesktopApp.Container.Resolve<ICapiDal>().ReadSettingsAsync().Result;
                // Saving cellular false stores NetworkConnection as Wifi|Lan, and auto_sync false
                // stores SyncIsEnabled false. The minutes pass through unchanged, so 7 stays 7.
                Assert.Equal((NetworkConnection.Wifi | NetworkConnection.Lan, false, 7), (stored.NetworkConnection, stored.SyncIsEnabled, stored.SyncTimeoutMinutes));
                // Reads the private _webRequestTimeout by reflection to show that saving also
                // updates the resolved REST handler: 7 minutes becomes a 00:07:00 TimeSpan.
                Assert.Equal(TimeSpan.FromMinutes(7), typeof(RestHandler).GetField("_webRequestTimeout", BindingFlags.NonPublic | BindingFlags.Instance)
                    .GetValue(DesktopApp.Container.Resolve<IRestHandler>()));
            }
            finally
            {
                DesktopApp.Execute("savesettings", Defaults);
            }
        }

        [Fact]
        public void HasNetworkWhenAnInterfaceIsUp() => Assert.True((bool)DesktopApp.Execute("hasnetwork")["success"]);

        [Fact]
        public void AboutGivesFreeSpaceAndOsAndEmptyModelWithoutWmi()
        {
            var about = DesktopApp.Execute("getabout")["value"];
            // Expects a whole number, an optional unit prefix, then "B on / drive", for example
            // "12 GB on / drive".
            Assert.Matches(@"^\d+ [KMGTPEZY]?B on / drive$", (string)about["device_freespace"]);
            // Without WMI the OS and SDK fall back to the Unknown strings, and the model and
            // manufacturer are empty.
            Assert.Equal(("Unknown", "Windows Unknown", "", ""), ((string)about["device_os"], (string)about["device_sdk"], (string)about["device_model"], (string)about["device_manufacturer"]));
            Assert.Equal(DesktopApp.Context.Settings.DeviceId, (string)about["device_id"]);
        }

        [Fact]
        public void PageMessageIsLoggedWithItsLevel() => LogMessage("Warning", "the page warns");

        [Fact]
        public void SendLogsUploadsTheLogToTheStandInAndEmptiesIt()
        {
            var root = Programs.NewFolder();
            // The server listens on the port from the UploadLogsUrl app setting, so the app's own
            // request reaches it without any configuration change.
            var port = new Uri(ConfigurationManager.AppSettings["UploadLogsUrl"]).Port;
            var server = Programs.StartStandInServer(port, root);
            // The log text is kept because a successful upload empties the log file; the finally
            // block appends it back.
            var log = DesktopApp.Log;
            try
            {
                var marker = LogMessage("Warning", Guid.NewGuid().ToString());
                var hides = HideCount;
                Assert.Equal("The logs have been uploaded successfully.", (string)DesktopApp.Execute("sendlogs", LogsArgs)["value"]);
                Assert.True(Programs.WaitFor(() => HideCount > hides));
                // Single fails unless the server stored exactly one .log file. Its form fields sit
                // beside it in a .json file with the same name.
                var stored = Directory.GetFiles(Path.Combine(root, "logs"), "*.log").Single();
                Assert.Contains(marker, File.ReadAllText(stored));
                var fields = JObject.Parse(File.ReadAllText(Path.ChangeExtension(stored, ".json")));
                Assert.Equal(("It froze", DesktopApp.Context.Settings.DeviceId), ((string)fields["description"], (string)fields["device_id"]));
                // "This is perl 5" is how perl -v output begins, so the field carries that output.
                Assert.Contains("This is perl 5", (string)fields["device_perl_dash_v"]);
                // The marker is gone from the app's log, which shows the log was emptied after the
                // upload.
                Assert.DoesNotContain(marker, DesktopApp.Log);
            }
            finally
            {
                server.Kill();
                File.AppendAllText(Path.Combine(DesktopApp.Context.PathsProvider.LogDirectory, "logs.log"), log); // for the other tests
            }
        }

        [Fact]
        public void ForbiddenNetworkGivesNullAndFailedOrMissingUploadsKeepTheLogAndHideTheOverlay()
        {
            var settings = DesktopApp.Context.Settings;
            // None forbids every connection, so hasnetwork returns an error and sendlogs fails.
            settings.NetworkConnection = NetworkConnection.None;
            var log = Path.Combine(DesktopApp.Context.PathsProvider.LogDirectory, "logs.log");
            try
            {
                Assert.Equal("No internet connection is available based on your settings. Please modify your settings and try again.",
                    (string)DesktopApp.Execute("hasnetwork")["error"]);

                var marker = LogMessage("Error", Guid.NewGuid().ToString());
                var hides = HideCount;
                Assert.Equal("Failed to upload logs.", (string)DesktopApp.Execute("sendlogs", LogsArgs)["error"]);
                Assert.True(Programs.WaitFor(() => HideCount > hides));
                // A failed upload leaves the log as it was.
                Assert.Contains(marker, DesktopApp.Log);

                // Moving logs.log away sends sendlogs down its missing-file path. The inner
                // finally moves the file back so later logging still reaches it.
                File.Move(log, log + ".away");
                try
                {
                    Assert.Equal("The log file does not exist.", (string)DesktopApp.Execute("sendlogs", LogsArgs)["error"]);
                    // The target is hides + 1 because the failed upload above already raised the
                    // count once.
                    Assert.True(Programs.WaitFor(() => HideCount > hides + 1));
                }
                finally
                {
                    File.Move(log + ".away", log);
                }
            }
            finally
            {
                settings.NetworkConnection = NetworkConnection.Any;
            }
        }

        /// <summary>
        /// Counts every HideProgressOverlay call the app has sent to the page so far.
        /// </summary>
        private static int HideCount => DesktopApp.Scripts.Count(s => s == "HideProgressOverlay();");

        /// <summary>Logs a message from the page (a call with no reply) and waits for it in the app's log.</summary>
        private static string LogMessage(string level, string message)
        {
            // The JSON is built by hand with level and message inserted as they are, so callers
            // pass plain text such as a Guid.
            DesktopApp.Bridge.Execute("logmessage", "log", $"{{\"level\":\"{level}\",\"message\":\"{message}\"}}");
            // The app writes the level in brackets and again in lower case, so Warning gives
            // "[Warning] Logging warning from JavaScript: ...". The whole log becomes the failure
            // message.
            Assert.True(Programs.WaitFor(() => DesktopApp.Log.Contains($"[{level}] Logging {level.ToLower()} from JavaScript: {message}")), DesktopApp.Log);
            return message;
        }
    }
}
