/*
 * Exposes a shared regex that finds dotted version numbers in text, and builds a service name from
 * this assembly's own version.
 */
using System;
using System.Text.RegularExpressions;

namespace CAPI.Shared {
	public static class SharedUtils {
		public static Regex VersionFinder {
			get {
				return versionFinder;
			}
		}

		public static string WindowsServiceName {
			get {
				Version version = typeof(SharedUtils).Assembly.GetName().Version;
				string ret = $"OfflineSurveysAutoUpdate.{version.Major}.{version.Minor}.{version.Build}";

				if(version.Revision > 0) {
					ret = $"{ret}.{version.Revision}";
				}

				return ret;
			}
		}

		/// <summary>
		/// Finds three or four dot-separated number groups anywhere in the text.
		/// </summary>
		private static readonly Regex versionFinder = new Regex(
			@"\d+\.\d+\.\d+(\.\d+)?",
			RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
	}
}
