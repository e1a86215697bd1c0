/*
 * Holds the names, app-settings keys and time limits shared by the updater service and its
 * installer. The service name also names the ProgramData folder that holds downloads and installer
 * logs.
 */
using System;
using System.IO;

namespace BRASATEC.Desktop.Services.CapiUpdater
{
	public class Constants
	{
		public const string WindowsServiceName = "OfflineSurveysAutoUpdate";

		// The Process Name of Capi.
		internal const string ProcessName = "OfflineSurveys";
		internal const string VersionCheckerAppID = "CapiWin";

		/// <summary>
		/// Bounds a whole installer download request.
		/// </summary>
		internal static readonly TimeSpan WebClientTimeout = TimeSpan.FromHours(1);
		/// <summary>
		/// Used when the UpdateInterval setting is missing, unparsable or too large for the timer.
		/// </summary>
		internal static readonly TimeSpan DefaultUpdateInterval = TimeSpan.FromHours(3);
		internal static readonly TimeSpan InstallerTimeout = TimeSpan.FromMinutes(3); //We don't expect this to take more than a few seconds.

		internal const string AppSettingsVersionCheckerBaseUrlKey = "VersionCheckerBaseUrl";
		internal const string AppSettingsIntervalKey = "UpdateInterval";

		internal static string InstallerLogDirectory
		{
			get
			{
				// This folder sits inside the same service folder that receives downloads.
				return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), WindowsServiceName, "Logs");
			}
		}
	}
}
