using CAPI.Shared;
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Configuration.Install;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Timers;

namespace CAPI.AutoUpdates
{
    /// <summary>
    /// Windows service that checks the update feed on a timer, keeps at most one downloaded
    /// installer in the temp folder, and runs it silently once the application is closed.
    /// </summary>
    public class CAPIAutoUpdater : ServiceBase
    {
        private readonly string _tempDirectoryPath;
        private string _tempFilePath;
        private string _tempFileChecksum;
        private readonly string _schemaUrl;
        private readonly TimeSpan _updateInterval;
        private readonly Version _currentVersion;

        private readonly Timer _timer;
        private int _checking;

        public CAPIAutoUpdater()
        {
            ServiceName = SharedUtils.WindowsServiceName;

            AutoLog = true;
            CanShutdown = true;
            CanStop = true;
            ExitCode = 0;

            _tempDirectoryPath = Path.Combine(Path.GetTempPath(), "Offline Surveys");

            Directory.CreateDirectory(_tempDirectoryPath);

            _currentVersion = Assembly.GetExecutingAssembly().GetName().Version;

            _schemaUrl = ConfigurationManager.AppSettings[Constants.AppSettingsUrlKey];

            if (string.IsNullOrEmpty(_schemaUrl))
            {
                // Throwing here stops the service from starting when the setting is absent.
                throw new ConfigurationErrorsException("No schema URL was found in the config file.");
            }

            var intervalString = ConfigurationManager.AppSettings[Constants.AppSettingsIntervalKey];

            if (!string.IsNullOrEmpty(intervalString))
            {
                // A bare number parses as days, so "3" means three days and "03:00:00" means three
                // hours. Text that cannot be parsed, or an interval longer than the timer takes
                // (about 24.8 days), falls back to the default.
                if (!TimeSpan.TryParse(intervalString, out _updateInterval) || _updateInterval.TotalMilliseconds > int.MaxValue)
                {
                    _updateInterval = Constants.DefaultUpdateInterval;
                }
            }
            else
            {
                _updateInterval = Constants.DefaultUpdateInterval;
            }

            // The first check runs one full interval after OnStart, not at start.
            _timer = new Timer
            {
                AutoReset = true,
                Interval = _updateInterval.TotalMilliseconds
            };

            _timer.Elapsed += Timer_Elapsed;
        }

        public static void Main(string[] args)
        {
            Run(new CAPIAutoUpdater());
        }

        protected override void OnStart(string[] args)
        {
            _timer.Start();
        }

        protected override void OnStop()
        {
            ShutDown();
        }

        protected override void OnShutdown()
        {
            ShutDown();
        }

        private void ShutDown()
        {
            _timer.Stop();
            _timer.Dispose();
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // A tick that comes while the last check still runs is skipped, so two checks never
            // share the installer file.
            if (System.Threading.Interlocked.Exchange(ref _checking, 1) == 1) return;
            try
            {
                CheckForUpdates();
            }
            finally
            {
                System.Threading.Interlocked.Exchange(ref _checking, 0);
            }
        }

        private void CheckForUpdates()
        {
            EventLog.WriteEntry("Beginning update check.", EventLogEntryType.Information);

            try
            {
                // we need to contact a schema and check for application version
                if (InternetServices.IsConnectedToInternet)
                {
                    var updateSchema = GetUpdateSchema();

                    if (updateSchema.AppVersionInfo > _currentVersion)
                    {
                        var tempFileIsNewer = false;

                        // we only need to download again if there is not already downloaded update file
                        if (!string.IsNullOrEmpty(_tempFilePath))
                        {
                            // A cached file is checked against the current feed checksum. If the
                            // feed now lists another build, or the file is gone from the temp
                            // folder, it is deleted and downloaded again.
                            if (!File.Exists(_tempFilePath) || !DownloadedUpdateIsValid(updateSchema.Checksum))
                            {
                                File.Delete(_tempFilePath);
                                _tempFilePath = null;
                            }
                            else
                            {
                                tempFileIsNewer = true;
                            }
                        }

                        if (string.IsNullOrEmpty(_tempFilePath))
                        {
                            // download the installer to temp
                            DownloadUpdate(updateSchema.URL);
                        }

                        // A fresh download is kept only if its hash matches and the version in its
                        // name is newer than this service's version.
                        if (!tempFileIsNewer && !DownloadedUpdateIsValid(updateSchema.Checksum))
                        {
                            EventLog.WriteEntry($"File downloaded {_tempFilePath} was not newer than what was installed.", EventLogEntryType.Information);
                            File.Delete(_tempFilePath);
                            _tempFilePath = null;
                        }

                        if (!string.IsNullOrEmpty(_tempFilePath))
                        {
                            // The checksum is kept so a later tick can check the file again before
                            // installing, even when it is offline and has no feed to read.
                            _tempFileChecksum = updateSchema.Checksum;
                        }
                    }
                }
                else
                {
                    EventLog.WriteEntry("No internet connection, cannot check for updates.", EventLogEntryType.Information);
                }
                
                // spawn a separate process to check for file, check if app is running and do silent upgrade install
                if (!string.IsNullOrEmpty(_tempFilePath))
                {
                    // While a process with this name is running, the installer is kept and tried
                    // again on the next tick.
                    if (!AppIsRunning())
                    {
                        bool installerIsValid;

                        // keep the installer open without write or delete sharing so that it cannot change between the check and the start
                        using (new FileStream(_tempFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            installerIsValid = DownloadedUpdateIsValid(_tempFileChecksum);

                            if (installerIsValid)
                            {
                                EventLog.WriteEntry("Installing update.", EventLogEntryType.Information);

                                StartSilentInstall()?.Dispose();
                            }
                        }

                        if (!installerIsValid)
                        {
                            File.Delete(_tempFilePath);
                            _tempFilePath = null;
                        }
                    }
                    else
                    {
                        EventLog.WriteEntry("App is already running, waiting to apply update.", EventLogEntryType.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure ends only this tick. The timer keeps running, and the next tick
                // starts from whatever path is still recorded.
                EventLog.WriteEntry($"Failed to update:{Environment.NewLine}{ex}", EventLogEntryType.Error);
            }
            finally
            {
                EventLog.WriteEntry("Ending update check.", EventLogEntryType.Information);
            }
        }

        private bool AppIsRunning()
        {
            return Process.GetProcessesByName(Constants.CapiProcessName).Any();
        }

        private Process StartSilentInstall()
        {
            return Process.Start(new ProcessStartInfo
            {
                FileName = _tempFilePath,
                Arguments = "/VERYSILENT /SUPPRESSMSGBOXES",
                UseShellExecute = false,
                CreateNoWindow = true
            });
        }


        private UpdateSchema GetUpdateSchema()
        {
            using (var client = CreateClient())
            {
                // A fresh GUID in the query string gives each request a distinct URL, so caches
                // between here and the feed cannot answer with an earlier copy.
                var schemaResponse = client.GetAsync($"{_schemaUrl}?q={Guid.NewGuid():n}")
                    .GetAwaiter().GetResult();

                schemaResponse.EnsureSuccessStatusCode();

                var updateSchemaRecords = schemaResponse.Content
                    .ReadAsAsync<IEnumerable<UpdateSchema>>()
                    .GetAwaiter().GetResult();

                // The feed is a JSON array. No record with this schema version leads to the throw
                // below, and two such records make SingleOrDefault throw.
                var updateSchema = updateSchemaRecords.SingleOrDefault(s => s.JsonVersion == Constants.SchemaVersion);

                if (updateSchema == null)
                {
                    throw new InvalidOperationException($"The update schema did not contain a version {Constants.SchemaVersion}.");
                }

                return updateSchema;
            }
        }

        private void DownloadUpdate(string url)
        {
            EventLog.WriteEntry("Downloading update: " + url, EventLogEntryType.Information);
            
            // For a URL ending in "/files/Setup-2.3.1.exe", the saved name is "Setup-2.3.1.exe".
            // The name must contain text that VersionFinder matches, or validation throws.
            var fileNameIndex = url.LastIndexOf('/');
            var fileName = Path.GetFileName(url.Substring(fileNameIndex + 1));
            var savePath = Path.Combine(_tempDirectoryPath, fileName);

            using (var client = CreateClient())
            {
                // GetAsync reads the whole body before returning, so the installer is held in
                // memory and must arrive within the one-hour client timeout.
                var downloadResponse = client.GetAsync(url)
                    .GetAwaiter().GetResult();

                downloadResponse.EnsureSuccessStatusCode();

                // Create overwrites an earlier file with the same name.
                using (var fileStream = new FileStream(savePath, FileMode.Create))
                {
                    downloadResponse.Content.CopyToAsync(fileStream)
                        .GetAwaiter().GetResult();

                    // The path is set only after the copy completes, so a download that throws
                    // leaves no path to validate or install.
                    _tempFilePath = savePath;
                }
            }
        }

        private bool DownloadedUpdateIsValid(string expectedChecksum)
        {
            // Read sharing is needed because the install step already holds its own read-only
            // handle on this file while it calls here.
            using (var fileStream = File.Open(_tempFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (var sha256 = SHA256.Create())
                {
                    // The feed checksum must be the Base64 SHA-256 digest, 44 characters long, and
                    // it must match exactly, case included.
                    if (Convert.ToBase64String(sha256.ComputeHash(fileStream)) != expectedChecksum)
                    {
                        EventLog.WriteEntry("File downloaded " + _tempFilePath + " had an incorrect hash.", EventLogEntryType.Information);
                        return false;
                    }
                }
            }

            // The version comes from the file name, not from the file's metadata.
            var tempDirIndex = _tempFilePath.LastIndexOf('\\');
            var tempFileName = _tempFilePath.Substring(tempDirIndex + 1);
            var versionMatch = SharedUtils.VersionFinder.Match(tempFileName);

            if (!versionMatch.Success) throw new InvalidOperationException("The file name " + tempFileName + " did not contain a version.");

            var fileVersion = new Version(versionMatch.Value);

            EventLog.WriteEntry($"File downloaded {_tempFilePath} has version {fileVersion} and current version is {_currentVersion}.", EventLogEntryType.Information);

            // Strictly greater, so an installer of the same version is rejected.
            return fileVersion > _currentVersion;
        }

        private HttpClient CreateClient()
        {
            // Uses the system proxy with the service account's credentials, which under
            // LocalSystem are the machine's.
            return new HttpClient(new HttpClientHandler
            {
                Proxy = WebRequest.GetSystemWebProxy(),
                UseDefaultCredentials = true,
                AllowAutoRedirect = true
            })
            { Timeout = Constants.WebClientTimeout };
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private IContainer components;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = "Service1";
        }

        #endregion
    }

    internal class Constants
    {
        public const int SchemaVersion = 1;
        public const string CapiProcessName = "OfflineSurveys";
        public const string AppSettingsUrlKey = "UpdateCheckUrl";
        public const string AppSettingsIntervalKey = "UpdateInterval";

        public static readonly TimeSpan WebClientTimeout = TimeSpan.FromHours(1);

        /// <summary>
        /// The default update interval in case we can't find one in app settings.
        /// </summary>
        public static readonly TimeSpan DefaultUpdateInterval = TimeSpan.FromHours(3);
    }

    /// <summary>
    /// Represents a single version of the update schema.
    /// </summary>
    public class UpdateSchema
    {
        private Version appVersionInfo;

        /// <summary>
        /// Gets or sets the version number of the JSON serialization itself.
        /// </summary>
        public int JsonVersion { get; set; }

        /// <summary>
        /// Gets or sets the version string of the application version.
        /// </summary>
        public string AppVersion { get; set; }

        /// <summary>
        /// Gets the version converted to a <see cref="Version"/> for app version comparison.
        /// </summary>
        [JsonIgnore]
        public Version AppVersionInfo => appVersionInfo ?? (appVersionInfo = new Version(AppVersion));

        /// <summary>
        /// Gets or sets the URL to download.
        /// </summary>
        public string URL { get; set; }

        /// <summary>
        /// Gets or sets the checksum.
        /// </summary>
        public string Checksum { get; set; }
    }

    [RunInstaller(true)]
    public class WindowsServiceInstaller : Installer
    {
        public WindowsServiceInstaller()
        {
            //# Service Account Information
            var serviceProcessInstaller = new ServiceProcessInstaller
            {
                Account = ServiceAccount.LocalSystem
            };

            //# Service Information
            var serviceInstaller = new ServiceInstaller
            {
                ServiceName = SharedUtils.WindowsServiceName,
                DisplayName = SharedUtils.WindowsServiceName,
                Description = "Ensures that Northwind Labs Offline Survey stays up to date.",
                StartType = ServiceStartMode.Automatic
            };

            Installers.Add(serviceProcessInstaller);
            Installers.Add(serviceInstaller);
        }
    }
}
