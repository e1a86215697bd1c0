using System;
using System.Configuration;
using System.IO;
using Serilog;
using BRASATEC.Desktop.Wpf.Capi.App.Interfaces;

namespace BRASATEC.Desktop.Wpf.Capi.App.Utils {
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal static class CapiTrace {
        public const string LogFileName = "logs.log";

        private static bool _isInit;

        public static void Init(IContext context) {
            // Runs at most once per process; if tracing is disabled, _isInit stays false and a
            // later call checks the setting again.
            if (!_isInit) {
                var tracingSetting = ConfigurationManager.AppSettings["EnableTracing"];

                // Tracing is on only when EnableTracing parses as true; a missing or unparsable
                // value leaves Log.Logger at Serilog's default, so writes are discarded.
                if (!string.IsNullOrEmpty(tracingSetting) && Boolean.TryParse(tracingSetting, out var isEnabled) && isEnabled) {
                    var logDir = context.PathsProvider.LogDirectory;
                    Directory.CreateDirectory(logDir);

                    // Define the path to log file
                    var logFilePath = Path.Combine(logDir, LogFileName);

                    // Define file size limits
                    const long even_mb = 1048576;  // bytes in 1 MB
                    // For example, a 12 MB log left from an earlier run is at or past the 10 MB
                    // threshold, so it is emptied before logging starts.
                    const long roll_size = 10 * even_mb;  // 10 MB
                    // 10 MB × 3 / 2 gives 15 MB, the cap on the file while the app runs.
                    const long retained_size = roll_size * 3 / 2;  // 15 MB

                    // Check if the log file exists and its size
                    FileInfo logFileInfo = new FileInfo(logFilePath);
                    // Truncating here keeps the file from growing across runs, since Serilog stops
                    // writing at the size limit instead of rolling to a new file.
                    if (logFileInfo.Exists && logFileInfo.Length >= roll_size) {
                        // Truncate the log file
                        using (FileStream fs = logFileInfo.Open(FileMode.Truncate, FileAccess.Write, FileShare.ReadWrite)) {
                            // No need to do anything here, the file is now truncated
                        }
                    }

                    // Configure Serilog with size limit and retention
                    Log.Logger = new LoggerConfiguration()
                        .WriteTo.File(logFilePath, // File path for log
                            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                            rollingInterval: RollingInterval.Infinite,
                            fileSizeLimitBytes: retained_size,  // Retained file size
                            shared: true,
                            rollOnFileSizeLimit: false,  // Stop writing when size is exceeded
                            retainedFileCountLimit: 31)  // Number of log files to retain
                        .CreateLogger();

                    _isInit = true;
                }
            }
        }

        public static void WriteInfo(string message) {
            // These wrappers write through whatever Log.Logger is current, so calls made before
            // Init succeeds are silently dropped.
            Log.Logger.Information(message);
        }

        public static void WriteWarning(string message) {
            Log.Logger.Warning(message);
        }

        public static void WriteError(string message) {
            Log.Logger.Error(message);
        }

        public static void WriteError(Exception ex, string message) {
            Log.Logger.Error(ex, message);
        }
    }
}
