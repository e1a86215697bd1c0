/*
 * Backs the settings and about screens: it reads and saves sync and network preferences, reports
 * device details, answers network checks and uploads the local log file. Every public method
 * replies through the bridge under the caller's callback key. Log upload collects device details
 * (including the output of the bundled Perl's -v), the user's contact fields and the saved project
 * links, then gzips the log in memory. It sends the compressed bytes with their SHA-256 checksum,
 * both text-encoded, and empties the log only after the post succeeds.
 */
using System;
using System.Configuration;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using CAPIDesktop.Extensions;
using CAPIDesktop.Interfaces;
using CAPIDesktop.Models.Domain;
using CAPIDesktop.Models.Json;
using CAPIDesktop.Utils;

namespace CAPIDesktop.Tasks
{
    public class SettingsTasks : ISettingsTasks
    {
        /// <summary>
        /// An UploadLogsUrl app setting overrides the built-in endpoint.
        /// </summary>
        private readonly string uploadLogsUrl = ConfigurationManager.AppSettings["UploadLogsUrl"] ?? "https://capiservices.example/v1.2/Logs/Upload";
        private readonly IContext context;
        private readonly ICapiDal capiDal;
        private readonly ICapiBridge capiBridge;
        private readonly ITextEncoder textEncoder;
        private readonly IRestHandler restHandler;

        public SettingsTasks(IContext context, ICapiDal capiDal, ICapiBridge capiBridge, ITextEncoder textEncoder, IRestHandler restHandler)
        {
            this.context = context;
            this.capiDal = capiDal;
            this.capiBridge = capiBridge;
            this.textEncoder = textEncoder;
            this.restHandler = restHandler;
        }

        public void GetSettings(string callbackKey)
        {
            var saveSettingsArgs = new SaveSettingsArgs
            {
                IsAutoSync = context.Settings.SyncIsEnabled,
                IsCellular = context.Settings.NetworkConnection.HasFlag(NetworkConnection.Cellular),
                SyncTimeoutMinutes = context.Settings.SyncTimeoutMinutes
            };

            capiBridge.SendValue(callbackKey, saveSettingsArgs);
        }

        public async Task SaveSettingsAsync(string callbackKey, SaveSettingsArgs settingsArgs)
        {
            var networkConnection = NetworkConnection.None;

            if (settingsArgs.IsCellular)
            {
                networkConnection |= NetworkConnection.Cellular;
            }

            // Wifi and Lan are always enabled, so only cellular is a user choice. For example,
            // IsCellular false gives Wifi|Lan, and true gives Cellular|Wifi|Lan.
            networkConnection |= NetworkConnection.Wifi;
            networkConnection |= NetworkConnection.Lan;

            // The in-memory settings change before the save, so after a failed save they still
            // hold the new values while the UI gets an error.
            context.Settings.NetworkConnection = networkConnection;
            context.Settings.SyncIsEnabled = settingsArgs.IsAutoSync;
            context.Settings.SyncTimeoutMinutes = settingsArgs.SyncTimeoutMinutes;

            try
            {
                await capiDal.SaveSettingsAsync(context.Settings).ConfigureAwait(false);
                capiBridge.SendValue<object>(callbackKey, new object());
            }
            catch (Exception e)
            {
                CapiTrace.WriteError(e, "Failed to save settings.");
                capiBridge.SendError(callbackKey, "Failed to save settings.");
            }
        }

        public void GetAboutDevice(string callbackKey)
        {
            try
            {
                var info = GetAboutDeviceHelper();
                capiBridge.SendValue(callbackKey, info);
            }
            catch (Exception e)
            {
                CapiTrace.WriteError(e, "Error retrieving device data.");
                capiBridge.SendError(callbackKey, "Error retrieving device data.");
            }
        }

        public void HasNetwork(string callbackKey)
        {
            var hasInternet = context.CanConnectToNetwork();

            // A true result means success; false and null each produce their own message.
            if (hasInternet == true)
            {
                capiBridge.SendValue<object>(callbackKey, new object());
            }
            else if (hasInternet == false)
            {
                capiBridge.SendError(callbackKey, "No internet connection is available. Please connect to the internet and try again.");
            }
            else
            {
                capiBridge.SendError(callbackKey, "No internet connection is available based on your settings. Please modify your settings and try again.");
            }
        }

        public async Task SendLogs(string callbackKey, SendLogsArgs sendLogsArgs)
        {
            CapiTrace.WriteInfo("Preparing to upload log file.");

            // A missing log file is answered with an error, not an exception.
            var logFilePath = Path.Combine(context.PathsProvider.LogDirectory, CapiTrace.LogFileName);

            try
            {
                if (File.Exists(logFilePath))
                {
                    var uploadRequest = CreateLogUploadRequestBody();

                    // Every non-null request property is written to the trace through reflection.
                    // This runs before the user's email, contact and description are copied in, so
                    // those values are not traced.
                    foreach (var item in uploadRequest.GetType().GetProperties())
                    {
                        var value = item.GetValue(uploadRequest);
                        if (value != null)
                        {
                            CapiTrace.WriteInfo($"{item.Name} : {value}");
                        }
                    }

                    uploadRequest.AdminEmail = sendLogsArgs.AdminEmail;
                    uploadRequest.ContactInfo = sendLogsArgs.ContactInfo;
                    uploadRequest.Description = sendLogsArgs.Description;

                    var projects = await capiDal.GetProjectsAsync().ConfigureAwait(false);
                    foreach (var project in projects)
                    {
                        CapiTrace.WriteInfo($"Synced project URL: {project.Link}");
                        uploadRequest.ProjectUrls.Add(project.Link);
                    }

                    // The log is opened with FileShare.ReadWrite so it can be read while another
                    // writer still has it open.
                    using (SHA256 mySHA256 = SHA256.Create())
                    {
                        using (FileStream logFile = File.Open(logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            using (var compressedFileStream = new MemoryStream())
                            {
                                // leaveOpen is true, so disposing the gzip stream flushes the
                                // compressed data without closing the memory stream. The using
                                // block must end before hashing, or the hash and data would be
                                // incomplete.
                                using (var compressor = new GZipStream(compressedFileStream, CompressionMode.Compress, true))
                                {
                                    logFile.CopyTo(compressor);
                                }
                                compressedFileStream.Position = 0;

                                // The checksum covers the compressed bytes, not the raw log, and
                                // hashing starts from position 0.
                                var hash = mySHA256.ComputeHash(compressedFileStream);
                                uploadRequest.Checksum = textEncoder.Encode(hash);

                                compressedFileStream.Position = 0;
                                uploadRequest.Data = textEncoder.Encode(compressedFileStream.ToArray());
                            }
                        }
                    }

                    await restHandler.PostApiCall<LogUploadApiRequest, ApiResponse>(uploadLogsUrl, uploadRequest, true).ConfigureAwait(false);

                    // Opening with Truncate empties the log. This runs only after the post
                    // returns; if it throws, the catch skips this line and the log is kept.
                    using (File.Open(logFilePath, FileMode.Truncate, FileAccess.Write, FileShare.ReadWrite)) { }

                    capiBridge.SendValue(callbackKey, "The logs have been uploaded successfully.");
                }
                else
                {
                    capiBridge.SendError(callbackKey, "The log file does not exist.");
                }
            }
            catch (Exception e)
            {
                CapiTrace.WriteError(e, "Failed to upload logs.");
                capiBridge.SendError(callbackKey, "Failed to upload logs.");
            }
            finally
            {
                // The progress overlay is hidden on every path, including errors and a missing
                // file.
                capiBridge.ExecuteScript("HideProgressOverlay();");
            }
        }

        private AboutDeviceInfo GetAboutDeviceHelper()
        {
            var deviceModel = "";
            var deviceManufacturer = "";

            // Only the first Win32_ComputerSystem record is read. If there is none, model and
            // manufacturer stay empty strings.
            using (var searcher = new ManagementObjectSearcher("SELECT Model, Manufacturer FROM Win32_ComputerSystem"))
            using (var item = searcher.FirstOrDefaultRecord())
            {
                if (item != null)
                {
                    deviceModel = (string)item.GetPropertyValue("Model");
                    deviceManufacturer = (string)item.GetPropertyValue("Manufacturer");
                }
            }

            // The drive root loses its backslash, for example "C:\" becomes "C:".
            var drive = Path.GetPathRoot(context.PathsProvider.HomeDirectory).Replace(@"\", "");
            var driveInfo = new DriveInfo(drive);

            var suffix = new[] { "B", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB", "BB" };
            var suffixIndex = 0;

            var availableStorageSpace = "";
            var storageSpace = driveInfo.AvailableFreeSpace;

            // Integer division by 1024 repeats until the value is below 1024 or the last suffix is
            // reached. For example, 500,000,000,000 bytes becomes 488,281,250 KB, then 476,837 MB,
            // then 465 GB, giving "465 GB on C: drive".
            while (storageSpace >= 1024 && suffixIndex + 1 < suffix.Length)
            {
                suffixIndex++;
                storageSpace /= 1024;
            }

            availableStorageSpace = $"{storageSpace} {suffix[suffixIndex]} on {drive} drive";

            var info = new AboutDeviceInfo
            {
                CapiVersion = context.AppVersion,
                DeviceId = context.Settings.DeviceId,
                DeviceOS = context.OSName,
                DeviceSdk = "Windows" + " " + context.OSVersion,
                DeviceModel = deviceModel,
                DeviceManufacturer = deviceManufacturer,
                DeviceFreeSpace = availableStorageSpace,
                DeviceAbis = string.Join(", ", context.SupportedAbis)
            };

            return info;
        }

        private LogUploadApiRequest CreateLogUploadRequestBody()
        {
            // Device details are collected again here, including a new WMI query and free-space
            // reading.
            var info = GetAboutDeviceHelper();

            var request = new LogUploadApiRequest()
            {
                Abis = info.DeviceAbis,
                AppVersion = info.CapiVersion,
                DeviceId = info.DeviceId,
                DeviceManufacturer = info.DeviceManufacturer,
                DeviceModel = info.DeviceModel,
                DeviceOS = info.DeviceOS,
                FreeSpace = info.DeviceFreeSpace,
                PerlInstallDate = "Windows does not download Perl.",
                PerlVersion = "Windows does not download Perl.",
                PerlDashV = ExecutePerlDashV()
            };

            return request;
        }

        private string ExecutePerlDashV()
        {
            string stdOut = null;
            ProcessStartInfo perlStartInfo = new ProcessStartInfo(Path.Combine(context.PathsProvider.PerlDirectory, @"bin\perl.exe"), "-v")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            Process process = null;
            try
            {
                process = Process.Start(perlStartInfo);
                // Output is read only after the process exits.
                process.WaitForExit();
                stdOut = process.StandardOutput.ReadToEnd();

                // Falls back to standard error when standard output is empty.
                if (string.IsNullOrEmpty(stdOut))
                {
                    stdOut = process.StandardError.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                CapiTrace.WriteError(ex, "Perl -v crashed.");
                // A failure to start or read the process is traced and replaced with a fixed
                // message.
                stdOut = "Perl -v crashed.";
            }
            finally
            {
                process?.Dispose();

                // Because this runs after any catch, the result is never empty. The fallback text
                // applies only when both streams were empty and nothing threw.
                if (string.IsNullOrEmpty(stdOut))
                {
                    stdOut = "Perl -v was unable to produce a StandardOutput or StandardError result.";
                }
            }

            return stdOut;
        }
    }
}
