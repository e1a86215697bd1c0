/*
 * Runs as a Windows service that periodically asks a version-checker web service whether a newer
 * release exists, downloads its installer and runs it silently once the watched application is
 * closed. The constructor reads the required checker base URL and an optional interval from app
 * settings and wires a repeating timer. OnStart starts the timer, and OnStop and OnShutdown stop
 * and dispose it. Each tick runs Timer_Elapsed, which skips overlapping checks, probes a health
 * endpoint, queries the checker, streams any newer installer into a ProgramData folder and keeps
 * its path in _tempFilePath so a later tick can install it. Each tick's progress is written as one
 * event log entry.
 */
using System;
using System.Configuration;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using BRASATEC.Web.VersionChecker.DesktopClient.Core;
using BRASATEC.Web.VersionChecker.DesktopClient.Abstractions;
using Timer = System.Timers.Timer;

namespace BRASATEC.Desktop.Services.CapiUpdater
{
	public class CAPIAutoUpdater : ServiceBase
	{
		private readonly string _versionCheckerUrl;
		private readonly TimeSpan _updateInterval;
		/// <summary>
		/// Version of this service's own assembly; it is sent to the checker and compared with the
		/// latest version it reports.
		/// </summary>
		private readonly Version _currentVersion;

		// We run on an interval using a timer.
		private readonly Timer _timer;
		/// <summary>
		/// Path of a downloaded installer waiting to run; it persists across ticks so an installer
		/// downloaded while the application is open is installed on a later tick.
		/// </summary>
		private string _tempFilePath;
		// 1 while a check runs, so that a tick coming meanwhile is skipped.
		private int _checking;

		public CAPIAutoUpdater()
		{
			ServiceName = Constants.WindowsServiceName;

			AutoLog = true;
			CanShutdown = true;
			CanStop = true;
			ExitCode = 0;

			_currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
			_versionCheckerUrl = ConfigurationManager.AppSettings[Constants.AppSettingsVersionCheckerBaseUrlKey];
			if (string.IsNullOrEmpty(_versionCheckerUrl))
			{
				// A missing version checker url is 100% a configuration error.
				throw new ConfigurationErrorsException("No version checker URL was found in the config file.");
			}

			// Configured update interval is optional.
			var intervalString = ConfigurationManager.AppSettings[Constants.AppSettingsIntervalKey];
			if (!string.IsNullOrEmpty(intervalString))
			{
				// For example, "06:00:00" gives 21,600,000 ms and is kept, while "30.00:00:00"
				// gives 2,592,000,000 ms, which exceeds int.MaxValue (2,147,483,647), so the
				// default is used.
				if (!TimeSpan.TryParse(intervalString, out _updateInterval) || _updateInterval.TotalMilliseconds > int.MaxValue)
				{
					// If we failed to parse the string, or it is longer than the timer takes (about
					// 24.8 days), fail back to the default interval.
					_updateInterval = Constants.DefaultUpdateInterval;
				}
			}
			else
			{
				_updateInterval = Constants.DefaultUpdateInterval;
			}

			// With AutoReset the timer fires every interval, so the first check happens one full
			// interval after OnStart, not at start.
			_timer = new Timer()
			{
				AutoReset = true,
				Interval = _updateInterval.TotalMilliseconds
			};
			_timer.Elapsed += Timer_Elapsed;
		}

		/// <summary>
		/// The main entry point for the process
		/// </summary>
		public static void Main(string[] args)
		{
			ServiceBase.Run(new CAPIAutoUpdater());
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

		private async void Timer_Elapsed(object sender, ElapsedEventArgs e)
		{
			// Exchange returns the previous value, so a result of 1 means an earlier tick is still
			// working, for example on a long download. This tick then returns without resetting
			// the flag.
			if (Interlocked.Exchange(ref _checking, 1) == 1)
				return;
			var logBuilder = new StringBuilder();
			logBuilder.AppendLine("Beginning update check.");
			try
			{
				// Check if CAPI is online, and internet is reachable.
				if (await IsUrlReachableAsync())
				{
					logBuilder.AppendLine("Internet connection is available.");

					using var versionCheckerHttpClient = new HttpClient
					{
						BaseAddress = new Uri(_versionCheckerUrl)
					};
					var versionCheckerClient = new VersionCheckerClient(versionCheckerHttpClient);

					logBuilder.AppendLine("Sending request to version checker.");
					var response = await versionCheckerClient.CheckForUpdateAsync(
						Constants.VersionCheckerAppID,
						_currentVersion);

					if (response.Successful)
					{
						logBuilder.AppendLine($"Version check successful. Latest version: {response.Model.Latest.Version}, Current version: {_currentVersion}, installer: {response.Model.LatestInstallerUrl}.");

						// Is there a newer version available?
						if (response.Model.Latest.Version > _currentVersion &&
							!string.IsNullOrEmpty(response.Model.LatestInstallerUrl))
						{
							var downloadUrl = response.Model.LatestInstallerUrl;
							logBuilder.AppendLine($"Update available. Download URL: {downloadUrl}.");

							// Download the update from the update url to a temporary local file.
							var installerFileName = Path.GetFileName(new Uri(downloadUrl).LocalPath);
							var tempFilePath = Path.Combine(GetDownloadTempFolder(), installerFileName);
							logBuilder.AppendLine($"Downloading update installer to: {tempFilePath}.");

							using (var client = new HttpClient
							{
								Timeout = Constants.WebClientTimeout
							})
							using (var downloadResponse = await client.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead))
							{
								downloadResponse.EnsureSuccessStatusCode();
								// FileMode.Create overwrites a same-named file left by an earlier
								// attempt.
								using (var fileStream = new FileStream(
									tempFilePath,
									FileMode.Create,
									FileAccess.Write,
									FileShare.None))
								{
									await downloadResponse.Content.CopyToAsync(fileStream);
								}
							}

							// Assigned only after the copy completes, so a partly written file is
							// never handed to the install step.
							_tempFilePath = tempFilePath;
							logBuilder.AppendLine($"Update installer downloaded to: {_tempFilePath}.");
						}
						else
						{
							logBuilder.AppendLine("No update available.");
						}
					}
					else
					{
						logBuilder.AppendLine("Version check failed: " + response.Message);
					}
				}
				else
				{
					logBuilder.AppendLine("No internet connection. Cannot check for updates.");
				}

				// If we have downloaded an installer, attempt to install it.
				if (!string.IsNullOrEmpty(_tempFilePath))
				{
					// If the application is open, the path stays set and the install is retried on
					// the next tick.
					if (!IsApplicationRunning())
					{
						logBuilder.AppendLine($"Application is not running. Installing update from: {_tempFilePath}.");
						LaunchSetup(_tempFilePath, logBuilder);
						// LaunchSetup only starts the installer and does not wait, so the install
						// outcome appears only in the installer's own log file.
						_tempFilePath = null;
					}
					else
					{
						logBuilder.AppendLine("Application is running. Update will be applied later.");
					}
				}
			}
			catch (Exception ex)
			{
				logBuilder.AppendLine($"Failed to update. Exception: {ex.Message}");
				// Any failure forgets a pending installer; it is downloaded again the next time
				// the checker reports a newer version.
				_tempFilePath = null;
			}
			finally
			{
				logBuilder.AppendLine("Ending update check.");
				// The flag is reset in finally so that every path, including exceptions, lets the
				// next tick run.
				Interlocked.Exchange(ref _checking, 0);
				EventLog.WriteEntry(logBuilder.ToString(), EventLogEntryType.Information);
			}
		}

		/// <summary>
		/// Checks if the centralized version checker url is reachable.
		/// </summary>
		internal static async Task<bool> IsUrlReachableAsync()
		{
			// The URL is reachable only if the response has a success status and its body, trimmed
			// and compared ignoring case, equals "Healthy". The URL comes from the HealthCheckUrl
			// setting or a built-in fallback, a three-second timeout applies, and any exception
			// returns false.
			try
			{
				using (var client = new HttpClient
				{
					Timeout = TimeSpan.FromSeconds(3)
				})
				{
					var response = await client.GetAsync(ConfigurationManager.AppSettings["HealthCheckUrl"] ?? "https://version.updates.example/health");
					if (response.IsSuccessStatusCode)
					{
						var result = await response.Content.ReadAsStringAsync();
						return string.Equals(result.Trim(), "Healthy", StringComparison.OrdinalIgnoreCase);
					}

					return false;
				}
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Gets (or creates) a temporary folder in ProgramData for the sole purpose of downloading updates.
		/// Ex: C:\ProgramData\OfflineSurveysAutoUpdate
		/// </summary>
		/// <returns>File path to the temporary folder.</returns>
		internal static string GetDownloadTempFolder()
		{
			// Uses the service name as a folder under the machine-wide application data folder;
			// CreateDirectory runs only when the folder is missing.
			var folderPath = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
				Constants.WindowsServiceName);
			if (!Directory.Exists(folderPath))
				Directory.CreateDirectory(folderPath);
			return folderPath;
		}

		internal static bool IsApplicationRunning()
		{
			// Matches the process name without extension, so an instance run by any user counts as
			// running.
			var processes = Process.GetProcessesByName(Constants.ProcessName);
			if (processes == null)
				return false;

			return processes.Any();
		}

		internal static void LaunchSetup(string setupPath, StringBuilder log)
		{
			// Create a special update log
			var logFolder = Constants.InstallerLogDirectory;
			Directory.CreateDirectory(logFolder);

			// The local timestamp has one-second resolution; two installs started in the same
			// second would share a log name.
			var logFile = Path.Combine(logFolder, $"install_{DateTime.Now:yyyyMMdd_HHmmss}.log");
			Directory.CreateDirectory(Path.GetDirectoryName(logFile));

			// Switches ask the installer to show no UI or message boxes, skip rebooting, close and
			// restart affected applications, and write its log to the file above.
			var setupArgs = "/VERYSILENT " +
				"/SUPPRESSMSGBOXES " +
				"/NORESTART " +
				"/CLOSEAPPLICATIONS " +
				"/RESTARTAPPLICATIONS " +
				$"/LOG=\"{logFile}\"";

			// Disposing the Process releases only its handle; the installer keeps running and the
			// tick is not blocked waiting for it.
			using (var process = new Process())
			{
				process.StartInfo.FileName = setupPath;
				process.StartInfo.Arguments = setupArgs;
				process.StartInfo.UseShellExecute = false;
				process.StartInfo.CreateNoWindow = true;
				process.Start();
			}
		}
	}
}
