/*
 * Runs the survey commands against a local project server that ProjectServerRun sets up and
 * disposes for each test. Each test checks the page's replies together with files and SQLite rows
 * on both sides; the imported Sql helper runs statements on a database file and its results are
 * compared as arrays of longs. Steps within a test depend on their order, because each sync sees
 * the rows inserted before it. Handlers set on DesktopApp.OnScript act partway through a sync:
 * they clear themselves and then stop the server or rewrite a file when a given script reaches the
 * page.
 */
using System.IO;
using System.Linq;
using CAPIDesktop.Models.Domain;
using Xunit;
using static CAPI.Tests.ProjectServerRun;

namespace CAPI.Tests
{
    /// <summary>Surveys: list, sync and info through CapiBridge.Execute against the stand-in project server.</summary>
    public class SurveyTests
    {
        /// <summary>
        /// Column list shared by the row inserts. Each caller appends only the VALUES tuples.
        /// </summary>
        private const string Insert = "INSERT INTO demo_data1 (sys_RespNum, sys_RespStatus, sys_StartTimeStamp, sys_EndTimeStamp, name) VALUES ";

        [Fact]
        public void SyncNewStudyLandsItsFilesAndShowsItsInfo()
        {
            using (var server = new ProjectServerRun())
            {
                var id = server.AddStudy();
                var reply = DesktopApp.Execute("syncsurvey", new { survey_id = id });
                Assert.Equal("ready", (string)reply["value"]["status"]);
                // The callbackKey in the reply matches an earlier page script carrying status
                // updating, so the sync reported progress before it finished.
                Assert.Contains(DesktopApp.Scripts, l => l.Contains((string)reply["callbackKey"]) && l.Contains("\"status\":\"updating\""));
                Assert.All(new[] { "admin/demo.sqlite", "admin/demo_qst.cgi", "admin/demo_config.cgi", "cgi-bin/admin.pl", "cgi-bin/ciwweb.pl" },
                    f => Assert.True(File.Exists(Path.Combine(server.Local, f)), f));
                Assert.Equal("ready", (string)Page.Value("getsurveylist", new { manual_save = false }).Single(s => (string)s["id"] == id)["status"]);
                // admin.pl applied the changes: the passwords and the device id are in the database.
                Assert.Equal(new long[] { 3, 1 }, Sql(server.Database, "SELECT COUNT(*) FROM demo_passwords UNION ALL SELECT COUNT(*) FROM demo_info " +
                    $"WHERE capi_deviceid = '{DesktopApp.Context.Settings.DeviceId}'"));

                Sql(server.Database, Insert + "(1, 5, 1, 9999999999, 'a'), (2, 5, 1, 9999999999, 'b'), (3, 2, 1, 9999999999, 'c'), (4, 4, 1, 9999999999, 'd')");
                var info = Page.Value("getsurveyinfo", new { survey_id = id });
                // The two rows with status 5 make completes 2, the rows with status 2 and 4 count
                // one each as incompletes and disqualified, and all four rows are pending upload.
                Assert.Equal(new[] { 2, 1, 1, 4 }, new[] { "completes", "incompletes", "disqualified", "records_pending_upload" }.Select(k => (int)info[k]));
            }
        }

        [Fact]
        public void ResyncResumeChecksumDeletionAndOfflineList()
        {
            using (var server = new ProjectServerRun())
            {
                var id = server.AddStudy();
                Assert.Equal("ready", Page.Sync(id));

                // Without network, the database's list.
                var settings = DesktopApp.Context.Settings;
                var network = settings.NetworkConnection;
                // The finally block puts the earlier setting back so the following syncs can reach
                // the server.
                settings.NetworkConnection = NetworkConnection.None;
                try { Assert.Equal("ready", (string)Page.Value("getsurveylist", new { manual_save = false }).Single(s => (string)s["id"] == id)["status"]); }
                finally { settings.NetworkConnection = network; }

                // A second sync downloads nothing unchanged and uploads only the new respondent.
                Sql(server.Database, Insert + "(1, 5, 1, 2, 'a')");
                // This sync uploads respondent 1, so the next upload should carry only respondent
                // 2.
                Assert.Equal("ready", Page.Sync(id));
                Sql(server.Database, Insert + "(2, 5, 3, 4, 'b')");
                // Only the log written after this length is searched, so downloads from earlier
                // syncs are not counted.
                var log = DesktopApp.Log.Length;
                Assert.Equal("ready", Page.Sync(id));
                Assert.DoesNotContain("Beginning download of file", DesktopApp.Log.Substring(log));
                Assert.Equal(new long[] { 2 }, Sql(LatestUpload(server), "SELECT sys_RespNum FROM demo_data1"));

                // An upload stopped after its first chunk resumes from the server's offset.
                Sql(server.Database, Insert + "(3, 5, 5, 6, randomblob(700000))");
                // Fires on the first page script after a .part file on the server has any data. It
                // unhooks itself and then stops the server mid-upload.
                DesktopApp.OnScript = line =>
                {
                    if (Directory.GetFiles(server.Received, "*.part").Any(f => new FileInfo(f).Length > 0)) { DesktopApp.OnScript = null; server.Stop(); }
                };
                Assert.Equal("An error occurred while communicating with the server.", Page.Sync(id));
                // The partial file stays on the server, so the next sync is told which offset to
                // resume from.
                server.Start();
                log = DesktopApp.Log.Length;
                Assert.Equal("ready", Page.Sync(id));
                Assert.Contains("The server has requested we start at offset 524288.", DesktopApp.Log.Substring(log));
                Assert.Equal(new long[] { 3 }, Sql(LatestUpload(server), "SELECT sys_RespNum FROM demo_data1"));

                // A file that changes between the listing and the download fails its checksum.
                var script = Path.Combine(server.Study, "cgi-bin", "ciwweb.pl");
                // Changing the server's script makes the next sync download it.
                File.WriteAllText(script, File.ReadAllText(script).Replace("Stand-in", "Stand-In"));
                DesktopApp.OnScript = line =>
                {
                    // Once the sync reports updating, the file changes again, so the downloaded
                    // content no longer matches the checksum taken from the listing.
                    if (line.Contains("\"status\":\"updating\"")) { DesktopApp.OnScript = null; File.WriteAllText(script, File.ReadAllText(script).Replace("Stand-In", "Stand-IN")); }
                };
                Assert.StartsWith("Some of the files could not be downloaded.", Page.Sync(id));
                Assert.Contains("did not match the local file", DesktopApp.Log);

                // A study deleted on the server is backed up and removed.
                Directory.Delete(server.Study, true);
                // With the study folder gone from the server, the sync reports deleted.
                Assert.Equal("deleted", Page.Sync(id));
                Assert.False(Directory.Exists(server.Local));
                // The backup holds all three respondents, including those already uploaded.
                Assert.Equal(new long[] { 1, 2, 3 }, Sql(Directory.GetFiles(server.Received, "backup-*.sqlite").Single(), "SELECT sys_RespNum FROM demo_data1"));
                Assert.DoesNotContain(Page.Value("getsurveylist", new { manual_save = false }), s => (string)s["id"] == id);
            }
        }

        /// <summary>
        /// Skips backups and orders by write time, so Last is the newest upload. Last throws if
        /// there is none.
        /// </summary>
        private static string LatestUpload(ProjectServerRun server) =>
            Directory.GetFiles(server.Received, "*.sqlite").Where(f => !f.Contains("backup-")).OrderBy(File.GetLastWriteTimeUtc).Last();
    }
}
