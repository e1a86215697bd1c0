using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using CAPIDesktop.Forms;
using CAPIDesktop.Models.Domain;
using CAPIDesktop.Utils;
using CefSharp;
using Newtonsoft.Json;
using Xunit;

namespace CAPI.Tests
{
    /// <summary>Running a survey: runsurvey opens the real SurveyForm, whose pages the local web server runs in Perl.</summary>
    public class SurveyRunTests
    {
        [Fact]
        public void RunSurveyServesThePageStoresARespondentAndRepliesOnClose()
        {
            using (var server = new ProjectServerRun())
            {
                var id = server.AddStudy();
                Assert.Equal("ready", Page.Sync(id));
                var survey = Open(id, out var key);
                Assert.Contains("What is your name?", new HttpClient().GetStringAsync(Survey(server) + "?hid_studyname=demo&hid_pagenum=0").Result);
                Assert.Contains("Respondent 1 is stored.", Post(server, "hid_studyname=demo&hid_start=1&name=Ann&city=Rome"));
                Post(server, "hid_studyname=demo&hid_start=1&name=Bob");
                Assert.DoesNotContain(DesktopApp.Scripts, l => l.Contains(key));

                // Survey files of 9.4.0: closing logs admin.pl's survey log, here the page posted without an answer; the call
                // to the local admin module needs no network. Waiting for it also keeps the project's removal from racing it.
                var settings = DesktopApp.Context.Settings;
                var network = settings.NetworkConnection;
                settings.NetworkConnection = NetworkConnection.None;
                try
                {
                    Close(survey);
                    Assert.Equal("{}", DesktopApp.Reply(key)["value"].ToString());
                    Assert.True(Programs.WaitFor(() => DesktopApp.Log.Contains("Survey closing - error API log entry: Time = ") && DesktopApp.Log.Contains("Respondent 2 did not answer city.")));
                }
                finally { settings.NetworkConnection = network; }
                Assert.Equal(1, (int)Page.Value("getsurveyinfo", new { survey_id = id })["completes"]);
            }
        }

        [Fact]
        public void LocationAndSurveyLogOnClose()
        {
            using (var server = new ProjectServerRun())
            {
                // Survey files before 9.4.0: closing logs admin/error_log.cgi and deletes it.
                var id = server.AddStudy();
                var admin = Path.Combine(server.Study, "cgi-bin", "admin.pl");
                File.WriteAllText(admin, File.ReadAllText(admin).Replace("# Ver 9_4_0", "# Ver 9_3_0"));
                Assert.Equal("ready", Page.Sync(id));
                var survey = Open(id, out var key);

                // The location device's position, then its error when it is disabled, as the page's script reads them.
                Environment.SetEnvironmentVariable("CAPI_GEO_POSITION", "45.5,9.25,120,5,8,90,1.5");
                survey.GetLocation("k1", true, 5000);
                var position = Callback("k1");
                Environment.SetEnvironmentVariable("CAPI_GEO_POSITION", null);
                survey.GetLocation("k2", false, 0);
                Assert.Equal("45.5 9.25 1.5\n2 Location services are disabled on this device.\n", Node(position, Callback("k2")));

                var errorLog = Path.Combine(server.Local, "admin", "error_log.cgi");
                File.WriteAllText(errorLog, "engine error " + key);
                Close(survey);
                DesktopApp.Reply(key);
                Assert.True(Programs.WaitFor(() => !File.Exists(errorLog) && DesktopApp.Log.Contains("Survey closing - error_log.cgi: engine error " + key)));
            }
        }

        private static string Survey(ProjectServerRun server) => $"http://localhost:{PortSingleton.Port}/{server.Project}/demo/cgi-bin/ciwweb.pl";

        private static string Post(ProjectServerRun server, string form) => new HttpClient().PostAsync(Survey(server),
            new StringContent(form, Encoding.UTF8, "application/x-www-form-urlencoded")).Result.Content.ReadAsStringAsync().Result;

        /// <summary>Runs the survey as the page does and returns its window once open.</summary>
        private static SurveyForm Open(string id, out string key)
        {
            var callbackKey = key = Guid.NewGuid().ToString("n");
            Task.Run(() => DesktopApp.Bridge.Execute("runsurvey", callbackKey, JsonConvert.SerializeObject(new { survey_id = id })));
            SurveyForm form = null;
            Assert.True(Programs.WaitFor(() => (form = (SurveyForm)DesktopApp.MainForm.Invoke(new Func<SurveyForm>(() =>
                Application.OpenForms.OfType<SurveyForm>().FirstOrDefault()))) != null));
            return form;
        }

        private static void Close(SurveyForm form) => form.Invoke(new Action(() =>
            ((Button)typeof(SurveyForm).GetField("btnClose", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).PerformClick()));

        /// <summary>The location answer the window sent to the page for the callback key.</summary>
        private static string Callback(string key)
        {
            string line = null;
            Assert.True(Programs.WaitFor(() => (line = DesktopApp.Scripts.LastOrDefault(l => l.StartsWith($"BrasatecGeolocation.CallbackFromCs('{key}'"))) != null));
            return line;
        }

        /// <summary>Runs the answers in node after the script the window injects in each page, printing what the page's callbacks get.</summary>
        private static string Node(string position, string error)
        {
            var frame = new Frame();
            new GeoLocationOverrideRenderProcessMessageHandler().OnContextCreated(null, null, frame);
            var script = Path.Combine(Programs.NewFolder(), "page.js");
            File.WriteAllText(script, "(function (navigator) {\n" + frame.Script + "\n" +
                "BrasatecGeolocation.callbacks.k1 = { success: function (p) { console.log(p.coords.latitude, p.coords.longitude, p.coords.speed); } };\n" +
                "BrasatecGeolocation.callbacks.k2 = { error: function (e) { console.log(e.code, e.message); } };\n" +
                position + "\n" + error + "\n})({ geolocation: {} });\n");
            using (var node = Process.Start(new ProcessStartInfo("node", script) { UseShellExecute = false, RedirectStandardOutput = true }))
                return node.StandardOutput.ReadToEnd();
        }

        private class Frame : IFrame
        {
            public string Script;

            public void ExecuteJavaScriptAsync(string code, string scriptUrl, int startLine) => Script = code;
        }
    }
}
