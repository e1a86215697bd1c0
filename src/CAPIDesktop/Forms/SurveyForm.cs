using CAPIDesktop.Extensions;
using CAPIDesktop.Interfaces;
using CAPIDesktop.Models.Json;
using CAPIDesktop.Utils;
using CefSharp;
using CefSharp.WinForms;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Device.Location;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Study = CAPIDesktop.Models.Domain.Study;

namespace CAPIDesktop.Forms
{
    public partial class SurveyForm : Form
    {
        private readonly IGeoLocationProvider geolocationProvider;
        private readonly IContext context;
        private readonly IRestHandler restHandler;

        // A minimum survey version required to be able to log out a survey session's log messages via API
        private static readonly Version minimumVersionToLogApi = new Version("9.4.0");

        private readonly ChromiumWebBrowser webBrowser;

        private PrivateFontCollection fontCollection;
        private FontFamily fontFamily;
        private Font font;
        private const float fontSize = 27.0f;

        public SurveyForm(string url, IGeoLocationProvider geolocationProvider, IContext context, IRestHandler restHandler)
        {
            InitializeComponent();
            this.geolocationProvider = geolocationProvider;
            this.context = context;
            this.restHandler = restHandler;

            InitializeCloseButton();

            webBrowser = new ChromiumWebBrowser(url);
            // The survey page calls GetGuid and GetLocation on this form through "external", using
            // the exact C# names.
            webBrowser.RegisterAsyncJsObject("external", this, new BindingOptions { CamelCaseJavascriptNames = false });
            webBrowser.MenuHandler = new DisableContextMenuHandler();
            webBrowser.ConsoleMessage += WebBrowser_ConsoleMessage;
            webBrowser.GeolocationHandler = new GeoLocationHandler();
            webBrowser.RenderProcessMessageHandler = new GeoLocationOverrideRenderProcessMessageHandler();
            panelBrowser.Controls.Add(webBrowser);
        }

        /// <summary>
        /// Returns a guid string by calling into the local .Net side.
        /// Added as a workaround for older sample-web pages that don't have access to a GUI version
        /// with a modern crypto web API for creating a guid in JavaScript.
        /// Otherwise, prefer the JS guid.
        /// </summary>
        /// <returns>a guid string</returns>
        public string GetGuid()
        {
            // Format "D" gives 36 characters: 32 hex digits in hyphenated groups of 8-4-4-4-12.
            return Guid.NewGuid().ToString("D");
        }

        /// <summary>
        /// Gets Geolocation (this method expected to be on a background thread)
        /// </summary>
        public void GetLocation(string callbackKey, bool enableHighAccuracy, int timeoutMs)
        {
            var desiredAccuracy = enableHighAccuracy ? GeoPositionAccuracy.High : GeoPositionAccuracy.Default;
            TimeSpan timeout;
            // Only exactly 0 becomes 30 seconds; any other value, e.g. 5000, is used as that many
            // milliseconds.
            if (timeoutMs == 0)
                // Spec: Infinity used to mean don't timeout.
                // We set max timeout of 30 seconds, because anything longer than that is unreasonable.
                timeout = TimeSpan.FromSeconds(30);
            else
                timeout = TimeSpan.FromMilliseconds(timeoutMs);

            // The call returns at once. Every path below ends in InvokeResult, so the page always
            // gets a success or an error callback.
            _ = Task.Run(async () =>
            {
                try
                {
                    var geoPosition = await geolocationProvider.GetGeoLocationAsync(desiredAccuracy, timeout).ConfigureAwait(false);
                    InvokeResult(callbackKey, true, geoPosition);
                }
                catch (GeoLocationException e)
                {
                    // The provider's error code is passed through. Any other failure is logged and
                    // reported with the fixed code 2.
                    var error = new { code = (int)e.PositionErrorCode, message = e.Message };
                    InvokeResult(callbackKey, false, error);
                }
                catch (Exception e)
                {
                    CapiTrace.WriteError(e, "Error getting location.");
                    var error = new { code = (int)PositionErrorCode.PositionUnavailable, message = "An error occurred getting location." };
                    InvokeResult(callbackKey, false, error);
                }
            });
        }

        private void InvokeResult(string callbackKey, bool isSuccess, object result)
        {
            var jsonSerializedPositionOrError = JsonConvert.SerializeObject(result);
            // The JSON is passed inside a single-quoted string argument, its backslashes and quotes
            // escaped, so the page receives text that it has to parse itself.
            var jsCallbackFunction = $"BrasatecGeolocation.CallbackFromCs('{callbackKey}', {(isSuccess ? "true" : "false")}, '{jsonSerializedPositionOrError.Replace("\\", "\\\\").Replace("'", "\\'")}');";
            // This runs on a pool thread, so the script call is marshalled onto the thread that
            // owns the browser control.
            webBrowser.Invoke(new MethodInvoker(() => { webBrowser.ExecuteScriptAsync(jsCallbackFunction); }));
        }

        private void InitializeCloseButton()
        {
            // AddFontFile throws if the file is missing, and Single throws unless the file holds
            // exactly one family.
            var localPath = Path.Combine(context.PathsProvider.AppUiDirectory, "font-awesome-4.4.0", "fonts", "FontAwesome-webfont.ttf");
            fontCollection = new PrivateFontCollection();
            fontCollection.AddFontFile(localPath);
            fontFamily = fontCollection.Families.Single();
            font = Type.GetType("Mono.Runtime") == null ? new Font(fontFamily, fontSize) : new Font(fontFamily.Name, fontSize); // Mono's libgdiplus draws no private font: there, the installed family of that name.

            btnClose.Font = font;
            // Replaces the designer's "Close" text with a glyph from the private font.
            btnClose.Text = "\uf00d";
        }

        private void WebBrowser_ConsoleMessage(object sender, ConsoleMessageEventArgs e)
        {
            CapiTrace.WriteInfo("Received JavaScript Console Message:");
            CapiTrace.WriteInfo($"Source: {e.Source}");
            CapiTrace.WriteInfo($"Line: {e.Line}");
            CapiTrace.WriteInfo($"Message: {e.Message}");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                components?.Dispose();
                webBrowser.ConsoleMessage -= WebBrowser_ConsoleMessage;
                webBrowser.Dispose();
                // Disposed in dependency order: the font before its family, and the family before
                // the collection it came from.
                font?.Dispose();
                fontFamily?.Dispose();
                fontCollection?.Dispose();
            }
            base.Dispose(disposing);
        }

        private async void btnClose_Click(object sender, EventArgs e)
        {
            // The study is captured before Close. The log step below runs after the dialog has
            // closed and may finish after the form is disposed, so it uses only this local and the
            // injected services.
            var study = context.RunningStudy;
            Close();

            // For example, 9.4.0 or 9.10.0 uses the API, while 9.3.9 reads the file. A null
            // version compares lower and also reads the file.
            if (study.SurveyPerlFilesVersion >= minimumVersionToLogApi)
                await LogErrorLogApiIfAny(study);
            else
                await LogErrorLogCgiIfExists(study);
        }

        /// <summary>
        /// Opens error_log.cgi and prints any error logs to the Desktop log.
        /// </summary>
        /// <param name="study">currently running study</param>
        private async Task LogErrorLogCgiIfExists(Study study)
        {
            // Every failure is caught and logged, because an exception escaping the async void
            // click handler has no caller to observe it.
            try
            {
                var errorLogCgiPath = Path.Combine(study.LocalPath, "admin", "error_log.cgi");
                if (File.Exists(errorLogCgiPath))
                {
                    string errorLog;
                    using (var reader = new StreamReader(errorLogCgiPath))
                        errorLog = await reader.ReadToEndAsync().ConfigureAwait(false);
                    // The file is deleted after reading so the same entries are not logged again
                    // at the next close.
                    File.Delete(errorLogCgiPath);
                    CapiTrace.WriteError($"Survey closing - error_log.cgi: {errorLog}");
                }
            }
            catch (Exception e)
            {
                CapiTrace.WriteError(e, "Failed to read 'error_log.cgi'");
            }
        }

        /// <summary>
        /// Reads survey session error logs via Perl's API and prints them to the Desktop's log.
        /// </summary>
        /// <param name="study">currently running study</param>
        private async Task LogErrorLogApiIfAny(Study study)
        {
            try
            {
                var formParameters = new Dictionary<string, string>
                {
                    {"studyname", study.StudyName},
                    {"username", study.AdminUsername},
                    {"password", study.AdminPassword},
                    {"hid_api", "get_survey_log"},
                    {"survey_log_filter", "1"}
                };
                var logs = await restHandler.PostLocalApiCall<AdminLogCollection>(study.LocalAdminLink, formParameters).ConfigureAwait(false);
                // When the call fails, only the returned error text is logged, not the entries.
                if (logs.IsSuccess)
                {
                    foreach (var errorLog in logs.Items)
                        CapiTrace.WriteError($"Survey closing - error API log entry: {errorLog}");
                }
                else
                {
                    CapiTrace.WriteError($"Failed to call Perl's read logs API with error message: {logs.Error}");
                }
            }
            catch (Exception e)
            {
                CapiTrace.WriteError(e, "Failed to call Perl's read logs API.");
            }
        }
    }
}
