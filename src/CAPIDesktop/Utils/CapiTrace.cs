/*
 * Configures process-wide Serilog file logging only once, and only when the EnableTracing app
 * setting parses as true. The Write methods pass messages to the static Log.Logger. When tracing
 * is off or Init has not run, they go to Serilog's default logger, which discards them.
 */
using System;
using System.Configuration;
using System.IO;
using CAPIDesktop.Interfaces;
using Serilog;
using Serilog.Events;

namespace CAPIDesktop.Utils
{
    public static class CapiTrace
    {
        public const string LogFileName = "logs.log";

        /// <summary>
        /// Set only after a logger is configured, so when tracing is disabled every Init call reads
        /// the setting again.
        /// </summary>
        private static bool isInit;

        public static void Init(IContext context)
        {
            if (!isInit)
            {
                var enableTracing = ConfigurationManager.AppSettings["EnableTracing"];
                if (!string.IsNullOrEmpty(enableTracing) && bool.TryParse(
                        enableTracing, out var isEnabled) && isEnabled)
                {
                    // Make sure the logs folder exists
                    string logsFolder = context.PathsProvider.LogDirectory;
                    Directory.CreateDirectory(logsFolder);

                    // See if we need to truncate the log file if it's too big.
                    string logFilePath = Path.Combine(logsFolder, LogFileName);
                    long TEN_MEGS = 10 * 1024 * 1024;
                    long FIFTEEN_MEGS = TEN_MEGS + 5 * 1024 * 1024;
                    var fileInfo = new FileInfo(logFilePath);
                    // Checked once per start: a 12 MB log is emptied here, while a 9 MB log is
                    // kept and may grow to the 15 MB limit.
                    if (fileInfo.Exists && fileInfo.Length >= TEN_MEGS)
                    {
                        // Opening with Truncate sets the length to zero, and the empty using block
                        // closes the handle at once.
                        using (fileInfo.Open(FileMode.Truncate, FileAccess.Write, FileShare.ReadWrite)) { }
                    }

                    // Setup the logging context with a size-limited shared file.
                    var logger = new LoggerConfiguration()
                        .WriteTo.File(logFilePath, LogEventLevel.Verbose,
                            "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level}] {Message}{NewLine}{Exception}",
                            formatProvider: null, fileSizeLimitBytes: FIFTEEN_MEGS, levelSwitch: null,
                            buffered: false, shared: true, flushToDiskInterval: null)
                        .CreateLogger();

                    // Once the file reaches the 15 MB size limit, Serilog stops writing further
                    // events to it and does not roll to a new file. Shared mode lets other
                    // processes write to the same file.
                    Log.Logger = logger;
                    isInit = true;
                }
            }
        }

        public static void WriteInfo(string message)
        {
            Log.Logger.Information(message);
        }

        public static void WriteWarning(string message)
        {
            Log.Logger.Warning(message);
        }

        public static void WriteError(string message)
        {
            Log.Logger.Error(message);
        }

        public static void WriteError(Exception ex, string message)
        {
            Log.Logger.Error(ex, message);
        }
    }
}
