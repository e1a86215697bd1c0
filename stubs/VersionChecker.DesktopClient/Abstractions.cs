// Stand-in for the maker's BRASATEC.Web.VersionChecker.DesktopClient.Abstractions: the answer to a version check.
using System;

namespace BRASATEC.Web.VersionChecker.DesktopClient.Abstractions
{
	public class UpdateCheckResponse
	{
		public bool Successful { get; set; }

		/// <summary>Why the check failed.</summary>
		public string Message { get; set; }

		public UpdateCheck Model { get; set; }
	}

	public class UpdateCheck
	{
		public AppVersion Latest { get; set; }

		public string LatestInstallerUrl { get; set; }
	}

	public class AppVersion
	{
		public Version Version { get; set; }
	}
}
