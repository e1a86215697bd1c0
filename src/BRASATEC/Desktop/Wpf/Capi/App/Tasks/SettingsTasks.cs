/*
 * Serves settings, device-information and log-upload requests arriving through the capi bridge,
 * and answers each by its callback key with SendValue on success or SendError on failure. Settings
 * are read from and written into the shared context's Settings object, and the data layer persists
 * that object. Device details come from a WMI query, the free space on the home directory's drive
 * and values held by the context. The log upload reuses those details and adds Perl's version
 * output, the user's contact fields and the link of each stored project. It then posts the package
 * to the configured URL and empties the local log file.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Threading.Tasks;
using BRASATEC.Desktop.Wpf.Capi.App.Interfaces;
using BRASATEC.Desktop.Wpf.Capi.App.Models.Domain;
using BRASATEC.Desktop.Wpf.Capi.App.Models.Json;
using BRASATEC.Desktop.Wpf.Capi.App.Utils;
using BRASATEC.Web.CapiServices.Abstractions;

namespace BRASATEC.Desktop.Wpf.Capi.App.Tasks
{
    [ExcludeFromCodeCoverage]
    class SettingsTasks : ISettingsTasks
    {
        /// <summary>
        /// Read once at construction from the appSettings key UploadLogsUrl; ConfigurationManager
        /// returns null when the key is absent, and SendLogs posts to whatever value was read here.
        /// </summary>
        private readonly string _uploadLogsUrl;
        private readonly IContext _context;
        private readonly ICapiDal _capiDal;
        private readonly ICapiBridge _capiBridge;
        private readonly ITextEncoder _textEncoder;
        private readonly IRestHandler _restHandler;

        public SettingsTasks(IContext context, ICapiDal capiDal, ICapiBridge capiBridge, ITextEncoder textEncoder, IRestHandler restHandler)
        {
            _uploadLogsUrl = ConfigurationManager.AppSettings["UploadLogsUrl"];
            _context = context;
            _capiDal = capiDal;
            _capiBridge = capiBridge;
            _textEncoder = textEncoder;
            _restHandler = restHandler;
        }

        /// <summary>
        /// Reports the current settings in the same SaveSettingsArgs shape that SaveSettingsAsync
        /// accepts; of the network mask only the Cellular flag is exposed, so Wifi and Lan are not
        /// reported.
        /// </summary>
        public void GetSettings(string callbackKey)
        {
            var saveArgs = new SaveSettingsArgs()
            {
                IsAutoSync = _context.Settings.SyncIsEnabled,
                IsCellular = _context.Settings.NetworkConnection.HasFlag(NetworkConnection.Cellular),
                SyncTimeoutMinutes = _context.Settings.SyncTimeoutMinutes
            };
            _capiBridge.SendValue(callbackKey, saveArgs);
        }

        public async Task SaveSettingsAsync(string callbackKey, SaveSettingsArgs settingsArgs)
        {
            // The mask is rebuilt from scratch, with Wifi and Lan always set and Cellular only on
            // request: IsCellular false yields Wifi|Lan and true yields Cellular|Wifi|Lan, and any
            // other flags stored before are dropped.
            var network = NetworkConnection.None;
            if (settingsArgs.IsCellular)
            {
                network |= NetworkConnection.Cellular;
            }
            network |= NetworkConnection.Wifi;
            network |= NetworkConnection.Lan;
            // The shared context is updated before persisting, so these in-memory values stay
            // changed even when the save below fails and an error is sent.
            _context.Settings.NetworkConnection = network;
            _context.Settings.SyncIsEnabled = settingsArgs.IsAutoSync;
            _context.Settings.SyncTimeoutMinutes = settingsArgs.SyncTimeoutMinutes;

            try
            {
                await _capiDal.SaveSettingsAsync(_context.Settings).ConfigureAwait(false);
                _capiBridge.SendValue(callbackKey, new { });
            }
            catch (Exception ex)
            {
                CapiTrace.WriteError(ex, "Failed to save settings.");
                _capiBridge.SendError(callbackKey, "Failed to save settings.");
            }
        }

        /// <summary>
        /// Any failure in the WMI query or the drive lookup is logged and turned into a fixed error
        /// message for the callback.
        /// </summary>
        public void GetAboutDevice(string callbackKey)
        {
            try
            {
                var result = GetAboutDeviceHelper();
                _capiBridge.SendValue(callbackKey, result);
            }
            catch (Exception ex)
            {
                CapiTrace.WriteError(ex, "Error retrieving device data.");
                _capiBridge.SendError(callbackKey, "Error retrieving device data.");
            }
        }

        public void HasNetwork(string callbackKey)
        {
            // With no internet, an error is sent; otherwise an empty value.
            if (!InternetServices.IsInternetAvailable)
                _capiBridge.SendError(callbackKey, "Cannot reach the hosting servers. Please connect to the internet and try again.");
            else
                _capiBridge.SendValue(callbackKey, new { });
        }

        public async Task SendLogs(string callbackKey, SendLogsArgs sendLogsArgs)
        {
            CapiTrace.WriteInfo("Preparing to upload log file.");
            var logFilePath = Path.Combine(_context.PathsProvider.LogDirectory, CapiTrace.LogFileName);

            try
            {
                // A missing file is reported as an error, and the finally block still runs the
                // overlay script.
                if (!File.Exists(logFilePath))
                {
                    _capiBridge.SendError(callbackKey, "The log file does not exist.");
                }
                else
                {
                    var uploadRequest = CreateLogUploadRequestBody();

                    // Each public property with a non-null value is traced; this runs before the
                    // email, contact and description from sendLogsArgs are assigned, so those
                    // values are not among what gets logged.
                    foreach (PropertyInfo prop in uploadRequest.GetType().GetProperties())
                    {
                        var propValue = prop.GetValue(uploadRequest);
                        if (propValue != null)
                            CapiTrace.WriteInfo($"{prop.Name} : {propValue}");
                    }

                    uploadRequest.AdminEmail = sendLogsArgs.AdminEmail;
                    uploadRequest.ContactInfo = sendLogsArgs.ContactInfo;
                    uploadRequest.Description = sendLogsArgs.Description;

                    var projects = await _capiDal.GetProjectsAsync().ConfigureAwait(false);
                    foreach (var project in projects)
                    {
                        CapiTrace.WriteInfo("Synced project URL: " + project.Link);
                        uploadRequest.ProjectUrls.Add(project.Link);
                    }

                    uploadRequest.PackageDataAndChecksum(_textEncoder, logFilePath);

                    // The log is emptied only after this post returns; if it throws, control jumps
                    // to the catch and the file keeps its contents. Truncation opens the file with
                    // FileShare.ReadWrite, so other handles with read or write access do not block
                    // it.
                    await _restHandler.PostApiCall<LogUploadApiRequest, ApiResponse>(_uploadLogsUrl, uploadRequest, true).ConfigureAwait(false);

                    // Truncate the log file.
                    using (File.Open(logFilePath, FileMode.Truncate, FileAccess.Write, FileShare.ReadWrite)) ;

                    _capiBridge.SendValue(callbackKey, "The logs have been uploaded successfully.");
                }
            }
            catch (Exception ex)
            {
                CapiTrace.WriteError(ex, "Failed to upload logs.");
                _capiBridge.SendError(callbackKey, "Failed to upload logs.");
            }
            finally
            {
                // Runs after every outcome, including the missing-file and failure branches, so
                // the overlay script is always executed.
                _capiBridge.ExecuteScript("HideProgressOverlay();");
            }
        }

        /// <summary>
        /// Takes the first Win32_ComputerSystem row; if WMI returns none, model and manufacturer
        /// stay empty strings.
        /// </summary>
        private AboutDeviceInfo GetAboutDeviceHelper()
        {
            string model = "";
            string manufacturer = "";

            using (var searcher = new ManagementObjectSearcher("SELECT Model, Manufacturer FROM Win32_ComputerSystem"))
            using (var records = searcher.Get())
            using (var result = records.Cast<ManagementObject>().FirstOrDefault())
            {
                if (result != null)
                {
                    model = (string)result.GetPropertyValue("Model");
                    manufacturer = (string)result.GetPropertyValue("Manufacturer");
                }
            }

            // For a home directory on C:, GetPathRoot returns C:\ and removing the backslash gives
            // C:, which DriveInfo accepts and which is also printed in the result text.
            var driveName = Path.GetPathRoot(_context.PathsProvider.HomeDirectory).Replace("\\", "");
            var drive = new DriveInfo(driveName);
            var sizes = new[] { "B", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB", "BB" };
            var sizeIndex = 0;
            long space = drive.AvailableFreeSpace;
            // Divides by 1024 while the value is at least 1024 and a larger unit exists, and
            // integer division truncates: 5,368,709,120 bytes becomes 5,242,880 KB, then 5,120 MB,
            // then 5, giving "5 GB on C: drive".
            for (; space >= 1024 && sizeIndex + 1 < sizes.Length; ++sizeIndex, space /= 1024)
            {
            }
            var free = $"{space} {sizes[sizeIndex]} on {driveName} drive";

            return new AboutDeviceInfo()
            {
                CapiVersion = _context.AppVersion,
                DeviceId = _context.Settings.DeviceId,
                DeviceOS = _context.OSName,
                DeviceSdk = "Windows " + _context.OSVersion,
                DeviceModel = model,
                DeviceManufacturer = manufacturer,
                DeviceFreeSpace = free,
                DeviceAbis = string.Join(", ", _context.SupportedAbis),
            };
        }

        /// <summary>
        /// Repeats the device lookup, so each log upload runs the WMI query and also starts a Perl
        /// process; the two Perl install-date and version fields are fixed texts on Windows.
        /// </summary>
        private LogUploadApiRequest CreateLogUploadRequestBody()
        {
            var device = GetAboutDeviceHelper();

            var requestBody = new LogUploadApiRequest()
            {
                Abis = device.DeviceAbis,
                AppVersion = device.CapiVersion,
                DeviceId = device.DeviceId,
                DeviceManufacturer = device.DeviceManufacturer,
                DeviceModel = device.DeviceModel,
                DeviceOS = device.DeviceOS,
                FreeSpace = device.DeviceFreeSpace,
                PerlInstallDate = "Windows does not download Perl.",
                PerlVersion = "Windows does not download Perl.",
                PerlDashV = ExecutePerlDashV()
            };

            return requestBody;
        }

        /// <summary>
        /// Runs perl.exe -v from the Perl directory's bin folder and always returns non-empty text:
        /// stdout if there is any, otherwise stderr, a crash message if starting or reading throws,
        /// and a fallback message if both streams are empty.
        /// </summary>
        private string ExecutePerlDashV()
        {
            string result = null;
            var startInfo = new ProcessStartInfo(Path.Combine(_context.PathsProvider.PerlDirectory, "bin", "perl.exe"), "-v")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            Process proc = null;
            try
            {
                proc = Process.Start(startInfo);
                // Waiting for exit before reading stdout can stall if Perl writes more than the
                // pipe buffer holds.
                proc.WaitForExit();
                result = proc.StandardOutput.ReadToEnd();
                if (string.IsNullOrEmpty(result))
                    result = proc.StandardError.ReadToEnd();
            }
            catch (Exception ex)
            {
                CapiTrace.WriteError(ex, "Perl -v crashed.");
                result = "Perl -v crashed.";
            }
            finally
            {
                proc?.Dispose();
                if (string.IsNullOrEmpty(result))
                    result = "Perl -v was unable to produce a StandardOutput or StandardError result.";
            }
            return result;
        }
    }
}
