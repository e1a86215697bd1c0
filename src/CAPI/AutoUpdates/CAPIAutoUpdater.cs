using CAPI.Shared;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Configuration;
using System.Net;

namespace CAPI.AutoUpdates
{
    public class CAPIAutoUpdater : ServiceBase
    {
        /// <summary>
        /// Folder created in user %temp% directory to store the update file
        /// </summary>
        string tempDirectoryPath;
        /// <summary>
        /// File path created in temp directory to store the update file
        /// </summary>
        string tempFilePath;
        /// <summary>
        /// URL of the schema file on the internet to check for updates in JSON format
        /// </summary>
        readonly string schemaUrl;
        /// <summary>
        /// Time to check for updates
        /// </summary>
        readonly TimeSpan updateInterval;
        /// <summary>
        /// Current version of Telririx Offline Surveys installed on the machine
        /// </summary>
        readonly Version currentVersion;
        /// <summary>
        /// Timer that triggers the update checks
        /// </summary>
        private System.Timers.Timer timer;
        /// <summary>
        /// 1 while an update check runs, so that a tick coming meanwhile is skipped
        /// </summary>
        private int checking;
        /// <summary>
        /// Container for the service's components
        /// </summary>
        private IContainer components;

        public CAPIAutoUpdater()
        {
            ServiceName = SharedUtils.WindowsServiceName;
            AutoLog = true;
            CanShutdown = true;
            CanStop = true;
            ExitCode = 0;

            // Set up %temp% directory path
            tempDirectoryPath = Path.Combine(Path.GetTempPath(), "Offline Surveys");
            Directory.CreateDirectory(tempDirectoryPath);

            // Set current app version variable
            currentVersion = typeof(CAPIAutoUpdater).Assembly.GetName().Version;

            // Check for update URL and check interval in the configuration
            schemaUrl = ConfigurationManager.AppSettings[Constants.AppSettingsUrlKey];

            if (string.IsNullOrEmpty(schemaUrl))
            {
                throw new ConfigurationErrorsException("No schema URL was found in the config file.");
            }

            string configInterval = ConfigurationManager.AppSettings[Constants.AppSettingsIntervalKey];

            if (!string.IsNullOrEmpty(configInterval))
            {
                // An interval longer than the timer takes (about 24.8 days) also gets the default
                if (!TimeSpan.TryParse(configInterval, out updateInterval) || updateInterval.TotalMilliseconds > int.MaxValue)
                {
                    updateInterval = Constants.DefaultUpdateInterval;
                }
            }
            else
            {
                updateInterval = Constants.DefaultUpdateInterval;
            }

            // Set timer to automatically check for updates on the interval dictated by the configuration
            timer = new System.Timers.Timer();
            timer.AutoReset = true;
            timer.Interval = updateInterval.TotalMilliseconds;
            timer.Elapsed += Timer_Elapsed;
        }

        /// <summary>
        /// Runs the updater as a windows service.
        /// </summary>
        public static void Main(string[] args)
        {
            ServiceBase.Run(new CAPIAutoUpdater());
        }

        /// <summary>
        /// Starts the service timer, which will begin checking for updates on the interval set in the configuration.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            timer.Start();
        }

        /// <summary>
        /// Stop the update check timer when to service is told to Stop.
        /// </summary>
        protected override void OnStop()
        {
            ShutDown();
        }

        /// <summary>
        /// Stop the update check timer when to service is told to shut down.
        /// </summary>
        protected override void OnShutdown()
        {
            ShutDown();
        }

        /// <summary>
        /// Stops and disposes the check for update timer.
        /// </summary>
        private void ShutDown()
        {
            timer.Stop();
            timer.Dispose();
        }

        /// <summary>
        /// Checks for updates each time the timer interval elapses.
        /// </summary>
        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (System.Threading.Interlocked.Exchange(ref checking, 1) == 1) return;
            try
            {
                CheckForUpdates();
            }
            finally
            {
                System.Threading.Interlocked.Exchange(ref checking, 0);
            }
        }

        /// <summary>
        /// Checks for an internet connection. Will not proceed if it is not available.
        /// Downloads the update file if it doesn't exist.
        /// Installs the update file if the file is newer than what is currently installed.
        /// </summary>
        private void CheckForUpdates()
        {
            EventLog.WriteEntry("Beginning update check.", EventLogEntryType.Information);

            try
            {
                if (InternetServices.IsConnectedToInternet)
                {
                    // Retrieve the update schema JSON file from our server
                    UpdateSchema schema = GetUpdateSchema();

                    // Check if the available update is newer than what is installed
                    if (schema.AppVersionInfo > currentVersion)
                    {
                        bool updateBeenDownloaded = false;

                        // Check if the update file has already been downloaded to the temp folder
                        if (!string.IsNullOrEmpty(tempFilePath))
                        {
                            // Check if the update file is still there and valid (newer than what is currently installed)
                            if (!File.Exists(tempFilePath) || !DownloadedUpdateIsValid(schema.Checksum))
                            {
                                File.Delete(tempFilePath);
                                tempFilePath = null;
                            }
                            else
                            {
                                updateBeenDownloaded = true;
                            }
                        }

                        // If the update file has not already been downloaded to the temp folder, save it to the temp folder
                        // Only download the installer file from the location given in the update schema
                        if (string.IsNullOrEmpty(tempFilePath))
                        {
                            DownloadUpdate(schema.URL);
                        }

                        // If this is the first time the downloaded file has been checked, confirm that it is newer than the installed version
                        if (!updateBeenDownloaded && !DownloadedUpdateIsValid(schema.Checksum))
                        {
                            EventLog.WriteEntry($"File downloaded {tempFilePath} was not newer than what was installed.", EventLogEntryType.Information);
                            File.Delete(tempFilePath);
                            tempFilePath = null;
                        }
                    }
                }
                else
                {
                    EventLog.WriteEntry("No internet connection, cannot check for updates.", EventLogEntryType.Information);
                }

                // Only attempt installation if we have a valid file downloaded to the temp folder
                if (!string.IsNullOrEmpty(tempFilePath))
                {
                    // Do not auto-update if the app is currently running since this could cause corrupt data
                    if (!AppIsRunning())
                    {
                        EventLog.WriteEntry("Installing update.", EventLogEntryType.Information);
                        StartSilentInstall()?.Dispose();
                    }
                    else
                    {
                        EventLog.WriteEntry("App is already running, waiting to apply update.", EventLogEntryType.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry($"Failed to update:{Environment.NewLine}{ex}", EventLogEntryType.Error);
            }
            finally
            {
                EventLog.WriteEntry("Ending update check.", EventLogEntryType.Information);
            }
        }

        /// <summary>
        /// Check if the Offline Surveys application is running.
        /// </summary>
        /// <returns>True or False</returns>
        private bool AppIsRunning()
        {
            return Process.GetProcessesByName(Constants.CapiProcessName).Any();
        }

        /// <summary>
        /// Silently install the downloaded update file.
        /// </summary>
        /// <returns>A Process</returns>
        private Process StartSilentInstall()
        {
            return Process.Start(new ProcessStartInfo
            {
                FileName = tempFilePath,
                Arguments = "/VERYSILENT /SUPPRESSMSGBOXES",
                UseShellExecute = false,
                CreateNoWindow = true,
            });
        }

        /// <summary>
        /// Download the update schema file located on the server set in the config file.
        /// </summary>
        /// <returns>The schema file</returns>
        private UpdateSchema GetUpdateSchema()
        {
            using (var httpClient = CreateClient())
            {
                // A GUID is appended to the end of the URL to avoid receiving a cached version of the update schema from the server.
                var response = httpClient.GetAsync($"{schemaUrl}?q={Guid.NewGuid():n}").GetAwaiter().GetResult();

                response.EnsureSuccessStatusCode();

                IEnumerable<UpdateSchema> schemas = response.Content.ReadAsAsync<IEnumerable<UpdateSchema>>().GetAwaiter().GetResult();
                UpdateSchema schema = schemas.SingleOrDefault(s => s.JsonVersion == Constants.SchemaVersion);

                if (schema == null)
                {
                    throw new InvalidOperationException($"The update schema did not contain a version {Constants.SchemaVersion}.");
                }

                return schema;
            }
        }

        /// <summary>
        /// Download the update file from the server set in the schema file link to the download destination.
        /// </summary>
        /// <returns>Update file downloaded to the temp directory.</returns>
        private void DownloadUpdate(string url)
        {
            EventLog.WriteEntry($"Downloading update: {url}", EventLogEntryType.Information);

            // Set the destination of the update file to the temp directory created earlier
            string installerFileName = url.Substring(url.LastIndexOf('/') + 1);
            string filePath = Path.Combine(tempDirectoryPath, installerFileName);

            using (var httpClient = CreateClient())
            {
                var response = httpClient.GetAsync(url).GetAwaiter().GetResult();

                response.EnsureSuccessStatusCode();

                // Copy the update file from server URL and save to the temp directory
                using (var fileStream = new FileStream(filePath, FileMode.Create))
                {
                    response.Content.CopyToAsync(fileStream).GetAwaiter().GetResult();
                    tempFilePath = filePath;
                }
            }
        }

        /// <summary>
        /// Compares the temporary update file with what is currently installed on this machine.
        /// </summary>
        /// <returns>True or False</returns>
        private bool DownloadedUpdateIsValid(string expectedChecksum)
        {
            // Check if the update file signature is valid
            using (var fileStream = File.Open(tempFilePath, FileMode.Open))
            using (var sha256 = SHA256.Create())
            {
                var checksum = Convert.ToBase64String(sha256.ComputeHash(fileStream));
                if (checksum != expectedChecksum)
                {
                    EventLog.WriteEntry($"File downloaded {tempFilePath} had an incorrect hash.", EventLogEntryType.Information);
                    return false;
                }
            }

            // Get the filename and version of the downloaded file
            string installerFilename = tempFilePath.Substring(tempFilePath.LastIndexOf('\\') + 1);
            Match versionFound = SharedUtils.VersionFinder.Match(installerFilename);

            if (!versionFound.Success)
            {
                throw new InvalidOperationException($"The file name {installerFilename} did not contain a version.");
            }

            var downloadVersion = new Version(versionFound.Value);

            EventLog.WriteEntry($"File downloaded {tempFilePath} has version {downloadVersion} and current version is {currentVersion}.", EventLogEntryType.Information);

            // Check if the install file download is a newer version
            return downloadVersion > currentVersion;
        }

        /// <summary>
        /// Creates a client to communicate with the update server.
        /// </summary>
        /// <returns>An HttpClient</returns>
        private HttpClient CreateClient()
        {
            var handler = new HttpClientHandler
            {
                Proxy = WebRequest.GetSystemWebProxy(),
                UseDefaultCredentials = true,
                AllowAutoRedirect = true,
            };

            var client = new HttpClient(handler, disposeHandler: true);
            client.Timeout = Constants.WebClientTimeout;

            return client;
        }

        /// <summary>
        /// Disposes of Components object used to store other components.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }

        #endregion
    }

    /// <summary>
    /// Constants for the CAPI auto updater.
    /// </summary>
    class Constants
    {
        public const int SchemaVersion = 1;
        public const string CapiProcessName = "OfflineSurveys";
        public const string AppSettingsUrlKey = "UpdateCheckUrl";
        public const string AppSettingsIntervalKey = "UpdateInterval";
        public static readonly TimeSpan WebClientTimeout = TimeSpan.FromMinutes(60);
        public static readonly TimeSpan DefaultUpdateInterval = TimeSpan.FromHours(3);
    }

    /// <summary>
    /// Creates a model to read JSON data.
    /// </summary>
    public class UpdateSchema
    {
        private Version appVersionInfo;

        public int JsonVersion { get; set; }
        public string AppVersion { get; set; }

        [JsonIgnore]
        public Version AppVersionInfo
        {
            get
            {
                if (appVersionInfo == null)
                {
                    appVersionInfo = new Version(AppVersion);
                }

                return appVersionInfo;
            }
        }

        public string URL { get; set; }
        public string Checksum { get; set; }
    }
}
