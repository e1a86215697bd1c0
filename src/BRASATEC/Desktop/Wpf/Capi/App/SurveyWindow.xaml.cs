/*
 * Shows a single study's survey URL in a WebView2 that shares the main window's user data folder.
 * Geolocation requests are granted, page messages are forwarded to the shared bridge, and console
 * entries are written to the trace log. When the close button is clicked, the window closes first
 * and then logs the survey's errors. It does this either by calling the local admin API or by
 * reading and deleting the study's `error_log.cgi`, depending on the study's Perl files version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using BRASATEC.Desktop.Wpf.Capi.App.Interfaces;
using BRASATEC.Desktop.Wpf.Capi.App.Models.Domain;
using BRASATEC.Desktop.Wpf.Capi.App.Models.Json;
using BRASATEC.Desktop.Wpf.Capi.App.Utils;

namespace BRASATEC.Desktop.Wpf.Capi.App {
    /// <summary>
    ///     Interaction logic for SurveyWindow.xaml
    /// </summary>
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal partial class SurveyWindow : Window {
        /// <summary>
        /// Studies whose `SurveyPerlFilesVersion` is at least 9.4.0 use the log API. For example,
        /// 9.4.0 or 10.0 call the API, while 9.3.9 falls back to reading the file.
        /// </summary>
        private static readonly Version _minimumVersionToLogApi = new Version("9.4.0");

        private readonly IContext _context;
        private readonly IRestHandler _restHandler;

        public SurveyWindow(string url, IContext context, IRestHandler restHandler, ICapiBridge capiBridge) {
            InitializeComponent();

            _context = context;
            _restHandler = restHandler;

            // ReSharper disable once AsyncVoidMethod
            async void Setup() {
                var properties = new CoreWebView2CreationProperties {
                    UserDataFolder = Path.Combine(Path.GetTempPath(), "BRASATECWebView2UserData")
                };

                _webView2.CreationProperties = properties;
                // `Setup` is async void, so the constructor returns before the WebView2 is ready.
                // `ConfigureAwait(true)` makes the remaining steps resume on the UI thread.
                await _webView2.EnsureCoreWebView2Async().ConfigureAwait(true);

                // The handler is attached before `Navigate`, so geolocation requests from the
                // first page are already granted. Every other permission kind keeps its default
                // state.
                _webView2.CoreWebView2.PermissionRequested += (s, e) => {
                    if (e.PermissionKind == CoreWebView2PermissionKind.Geolocation) {
                        e.State = CoreWebView2PermissionState.Allow;
                    }
                };

                _webView2.CoreWebView2.Navigate(url);

                _webView2.WebMessageReceived += (s, e) => {
                    var message = JsonConvert.DeserializeObject<WebMessage>(e.TryGetWebMessageAsString());
                    // The bridge is captured from the constructor argument rather than stored in a
                    // field, and messages are handled on a thread-pool task as in the main window.
                    Task.Run(() => capiBridge.WebMessageHandler(message));
                };

                await _webView2.CoreWebView2.CallDevToolsProtocolMethodAsync("Log.enable", "{}").ConfigureAwait(true);

                _webView2.CoreWebView2.GetDevToolsProtocolEventReceiver("Log.entryAdded").DevToolsProtocolEventReceived += (s, e) => {
                    var data = e.ParameterObjectAsJson;
                    Task.Run(() => {
                        CapiTrace.WriteInfo("Received JavaScript Console Message:");
                        CapiTrace.WriteInfo(data);
                    });
                };
            }

            Setup();
        }

        // ReSharper disable once AsyncVoidMethod
        private async void CloseButton_Click(object sender, RoutedEventArgs e) {
            // The running study is read before `Close` so the log step still has it after the
            // window is gone.
            var study = _context.RunningStudy;
            Close();

            if (study.SurveyPerlFilesVersion >= _minimumVersionToLogApi) {
                await LogSurveyClosingWithApiAsync(study).ConfigureAwait(true);
            } else {
                await LogSurveyClosingWithFileAsync(study).ConfigureAwait(true);
            }
        }

        private async Task LogSurveyClosingWithApiAsync(Study study) {
            try {
                // These fields are posted to the study's local admin link. `hid_api` selects the
                // survey-log read and `survey_log_filter` restricts which entries come back.
                var parameters = new Dictionary<string, string> {
                    { "studyname", study.StudyName },
                    { "username", study.AdminUsername },
                    { "password", study.AdminPassword },
                    { "hid_api", "get_survey_log" }, { "survey_log_filter", "1" }
                };

                var sqliteApiResult = await _restHandler
                    .PostLocalApiCall<AdminLogCollection>(study.LocalAdminLink, parameters).ConfigureAwait(false);

                if (sqliteApiResult.IsSuccess) {
                    // Every returned entry is written at error level, whatever its content.
                    foreach (var log in sqliteApiResult.Items) {
                        CapiTrace.WriteError($"Survey closing - error API log entry: {log}");
                    }
                } else {
                    CapiTrace.WriteError("Failed to call Perl's read logs API with error message: " +
                                         sqliteApiResult.Error);
                }
            } catch (Exception ex) {
                // Any failure, including a thrown exception, is only logged and never rethrown to
                // the click handler.
                CapiTrace.WriteError(ex, "Failed to call Perl's read logs API.");
            }
        }

        /// <summary>
        /// Being static and internal, it can be called without a window instance.
        /// </summary>
        internal static async Task LogSurveyClosingWithFileAsync(Study study) {
            try {
                var errorLogCgiPath = Path.Combine(study.LocalPath, "admin", "error_log.cgi");
                // If the file is absent, nothing is logged.
                if (File.Exists(errorLogCgiPath)) {
                    string fileText;

                    using (StreamReader reader = new StreamReader(errorLogCgiPath)) {
                        fileText = await reader.ReadToEndAsync().ConfigureAwait(false);
                    }

                    // The file is deleted after reading, so the next closing logs only text
                    // written since then.
                    File.Delete(errorLogCgiPath);
                    CapiTrace.WriteError("Survey closing - error_log.cgi: " + fileText);
                }
            } catch (Exception ex) {
                CapiTrace.WriteError(ex, "Failed to read 'error_log.cgi'");
            }
        }
    }
}
