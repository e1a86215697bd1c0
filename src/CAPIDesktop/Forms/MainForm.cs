/*
 * Hosts the main UI in a Chromium browser that loads index.html from a localhost server on
 * PortSingleton.Port, and exposes capiBridge to page scripts as "external". The form starts
 * minimized and hidden behind a splash screen. The first completed page load closes the splash and
 * shows the form. After that, minimizing and restoring the window run PauseApp or ResumeApp in the
 * page through the bridge. LaunchStudy opens a modal SurveyForm on the UI thread and passes it the
 * geolocation, context and REST dependencies held here.
 */
using System;
using System.Windows.Forms;
using CAPIDesktop.Interfaces;
using CAPIDesktop.Models.Domain;
using CAPIDesktop.Utils;
using CefSharp;
using CefSharp.WinForms;

namespace CAPIDesktop.Forms
{
    public partial class MainForm : Form, IUIHost
    {
        private readonly ICapiBridge capiBridge;
        private readonly IGeoLocationProvider geolocationProvider;
        private readonly IContext context;
        private readonly IRestHandler restHandler;

        public ChromiumWebBrowser WebBrowser => webBrowser;

        private readonly ChromiumWebBrowser webBrowser;
        /// <summary>
        /// Becomes true once, when the first page load finishes. Until then the splash stays open
        /// and size changes run no pause or resume scripts.
        /// </summary>
        private bool isLoaded;
        private SplashForm splash;
        /// <summary>
        /// The window state last seen by OnSizeChanged. Comparing it with the current state detects
        /// entering or leaving the minimized state.
        /// </summary>
        private FormWindowState previousState;

        public MainForm(ICapiBridge capiBridge, IGeoLocationProvider geolocationProvider, IContext context, IRestHandler restHandler)
        {
            InitializeComponent();
            this.capiBridge = capiBridge;
            this.geolocationProvider = geolocationProvider;
            this.context = context;
            this.restHandler = restHandler;

            webBrowser = new ChromiumWebBrowser(string.Format("http://localhost:{0}/index.html", PortSingleton.Port));
            // CamelCaseJavascriptNames=false keeps the .NET method names unchanged, so page
            // scripts must call the bridge's methods with their exact casing.
            webBrowser.RegisterAsyncJsObject("external", capiBridge, new BindingOptions { CamelCaseJavascriptNames = false });
            // Hands the bridge this form as its IUIHost, so the bridge can reach LaunchStudy and
            // CloseApplication.
            capiBridge.UiHost = this;

            webBrowser.Dock = DockStyle.Fill;
            webBrowser.ConsoleMessage += WebBrowser_ConsoleMessage;
            webBrowser.MenuHandler = new DisableContextMenuHandler();
            webBrowser.LoadingStateChanged += WebBrowser_LoadingStateChanged;
            this.Controls.Add(webBrowser);

            WindowState = FormWindowState.Minimized;
            Visible = false;
            splash = new SplashForm();
            splash.Show();
        }

        /// <summary>
        /// Launches the Study into self contained ChromiumWebBrowser inside a non-dockable,
        /// non-resizeable Form w/ a simple "Close" bar at top.
        /// This method is thread-safe and will invoke at proper time if not called from main thread.
        /// </summary>
        /// <param name="study">study to launch</param>
        public void LaunchStudy(Study study)
        {
            // Invoke is synchronous and ShowDialog blocks until the survey closes, so a caller on
            // another thread waits for the whole survey.
            Invoke(new MethodInvoker(() =>
            {
                CapiTrace.WriteInfo($"Launching study: {study.StudyName}...");
                using (var form = new SurveyForm(study.LocalLaunchSurveyLink, geolocationProvider, context, restHandler))
                    form.ShowDialog(this);
                CapiTrace.WriteInfo($"Closed study: {study.StudyName}.");
            }));
        }

        /// <summary>
        /// Closes the application, if not closed.
        /// This method is thread-safe and will invoke at proper time if not called from main thread.
        /// </summary>
        public void CloseApplication()
        {
            // BeginInvoke only posts the close to the UI thread, so a caller on another thread
            // does not wait for it.
            if (InvokeRequired)
                BeginInvoke(new MethodInvoker(() => Close()));
            else
                Close();
        }

        private void WebBrowser_LoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
        {
            // CefSharp can raise this event off the UI thread, so the form changes below go
            // through Invoke. The isLoaded check makes later page loads skip this block.
            if (!isLoaded && !e.IsLoading)
            {
                Invoke(new MethodInvoker(() =>
                {
                    CapiTrace.WriteInfo("ChromiumWebBrowser done loading main UI, showing main UI.");
                    splash.Close();
                    // Setting previousState to Normal here means the user's first minimize counts
                    // as a transition into Minimized.
                    WindowState = previousState = FormWindowState.Normal;
                    Visible = true;
                    isLoaded = true;
                }));
            }
        }

        private void WebBrowser_ConsoleMessage(object sender, ConsoleMessageEventArgs e)
        {
            CapiTrace.WriteInfo("Received JavaScript Console Message:");
            CapiTrace.WriteInfo($"Source: {e.Source}");
            CapiTrace.WriteInfo($"Line: {e.Line}");
            CapiTrace.WriteInfo($"Message: {e.Message}");
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            if (isLoaded)
            {
                // For example, Normal to Minimized runs PauseApp, and Minimized to Maximized runs
                // ResumeApp. Normal to Maximized runs neither script.
                if (previousState != FormWindowState.Minimized && WindowState == FormWindowState.Minimized)
                {
                    capiBridge.ExecuteScript("PauseApp();");
                }
                else if (previousState == FormWindowState.Minimized && WindowState != FormWindowState.Minimized)
                {
                    capiBridge.ExecuteScript("ResumeApp();");
                }
                previousState = WindowState;
            }
        }
    }
}
