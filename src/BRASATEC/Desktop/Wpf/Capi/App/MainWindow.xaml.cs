/*
 * Hosts the main WebView2 UI, which is loaded from the local web server at localhost on
 * `PortSingleton.Port`. The window starts minimized and collapsed and only becomes visible once
 * the first navigation completes. JSON web messages from the page go to the shared `ICapiBridge`
 * on a thread-pool task. The bridge calls back through `IUIHost` to open a modal `SurveyWindow` or
 * to close the app. Minimize and restore are turned into `PauseApp()` and `ResumeApp()` script
 * calls once the UI has loaded.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using BRASATEC.Desktop.Wpf.Capi.App.Interfaces;
using BRASATEC.Desktop.Wpf.Capi.App.Models.Domain;
using BRASATEC.Desktop.Wpf.Capi.App.Models.Json;
using BRASATEC.Desktop.Wpf.Capi.App.Utils;

namespace BRASATEC.Desktop.Wpf.Capi.App {
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal partial class MainWindow : Window, IUIHost {
        private readonly ICapiBridge _capiBridge;
        private readonly IContext _context;
        private readonly IRestHandler _restHandler;
        private bool _isLoaded;
        private WindowState _previousState;

        public MainWindow(ICapiBridge capiBridge, IContext context, IRestHandler restHandler) {
            InitializeComponent();

            // `SurveyWindow` uses the same user data folder under the temp path, and the creation
            // properties must be set before `EnsureCoreWebView2Async` runs.
            var properties = new CoreWebView2CreationProperties {
                UserDataFolder = Path.Combine(Path.GetTempPath(), "BRASATECWebView2UserData")
            };
            _webView2.CreationProperties = properties;

            _capiBridge = capiBridge;
            // Registering itself as the bridge's UI host lets bridge code call `LaunchStudy`,
            // `CloseApplication` and `WebViewInvoke` back on this window.
            _capiBridge.UiHost = this;
            _context = context;
            _restHandler = restHandler;

            // The window stays hidden until the `NavigationCompleted` handler in `Window_Loaded`
            // shows it.
            WindowState = WindowState.Minimized;
            Visibility = Visibility.Collapsed;
        }

        public WebView2 WebView => _webView2;

        public T WebViewInvoke<T>(Func<T> func) => Dispatcher.Invoke(func);

        public void LaunchStudy(Study study) {
            // `Dispatcher.Invoke` blocks the calling thread until `ShowDialog` returns, so the
            // caller resumes only after the survey window has closed.
            Dispatcher.Invoke(() => {
                CapiTrace.WriteInfo("Launching study: " + study.StudyName + "...");

                var surveyWindow = new SurveyWindow(study.LocalLaunchSurveyLink, _context, _restHandler, _capiBridge);
                surveyWindow.ShowDialog();

                CapiTrace.WriteInfo("Closed study: " + study.StudyName + ".");
            });
        }

        public void CloseApplication() {
            Dispatcher.Invoke(Close);
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e) {
            await _webView2.EnsureCoreWebView2Async().ConfigureAwait(true);

            _webView2.CoreWebView2.Navigate($"http://localhost:{PortSingleton.Port}/index.html");

            // Setting `_previousState` to `Normal` together with `WindowState` means the first
            // minimize after loading counts as a Normal-to-Minimized transition.
            _webView2.CoreWebView2.NavigationCompleted += (s, i) => {
                CapiTrace.WriteInfo("WebView2 navigation completed, showing main UI.");
                WindowState = _previousState = WindowState.Normal;
                Visibility = Visibility.Visible;
                _isLoaded = true;
            };

            _webView2.WebMessageReceived += (s, r) => {
                var message = JsonConvert.DeserializeObject<WebMessage>(r.TryGetWebMessageAsString());
                // `Task.Run` keeps bridge handling off the UI thread, so the page's message event
                // returns immediately.
                Task.Run(() => _capiBridge.WebMessageHandler(message));
            };

            // The DevTools `Log` domain must be enabled before `Log.entryAdded` events are raised.
            await _webView2.CoreWebView2.CallDevToolsProtocolMethodAsync("Log.enable", "{}").ConfigureAwait(true);

            _webView2.CoreWebView2.GetDevToolsProtocolEventReceiver("Log.entryAdded").DevToolsProtocolEventReceived +=
                (s, t) => {
                    var data = t.ParameterObjectAsJson;
                    Task.Run(() => {
                        CapiTrace.WriteInfo("Received JavaScript Console Message:");
                        CapiTrace.WriteInfo(data);
                    });
                };
        }

        private void Window_StateChanged(object sender, EventArgs e) {
            if (_isLoaded) {
                // Only transitions into or out of Minimized trigger a script. For example, Normal
                // to Minimized runs `PauseApp`, Minimized to Maximized runs `ResumeApp`, and
                // Normal to Maximized runs neither.
                if (_previousState != WindowState.Minimized && WindowState == WindowState.Minimized) {
                    _capiBridge.ExecuteScript("PauseApp();");
                } else if (_previousState == WindowState.Minimized && WindowState != WindowState.Minimized) {
                    _capiBridge.ExecuteScript("ResumeApp();");
                }

                _previousState = WindowState;
            }
        }
    }
}
