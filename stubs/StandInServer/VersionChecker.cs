// Stand-in for the version checker server that CapiUpdater asks for the latest version and its installer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;

namespace StandInServer
{
	/// <summary>
	/// Answers from ROOT/versions.json, a catalogue of each app id's versions and their installers:
	/// { "CapiWin": [ { "Version": "2.0.0", "InstallerUrl": "http://127.0.0.1:8766/Setup-2.0.0.exe" } ] }
	/// </summary>
	public static class VersionChecker
	{
		/// <summary>GET /health: "Healthy", or 503 "Unhealthy" while a file ROOT/unhealthy exists.</summary>
		public static void Health(HttpListenerContext context)
		{
			if (File.Exists(Path.Combine(Program.Root, "unhealthy")))
				Program.Reply(context, 503, "Unhealthy");
			else
				Program.Reply(context, 200, "Healthy");
		}

		/// <summary>GET /versions/check?appId=ID&amp;version=CURRENT: the app's latest version and its installer URL.</summary>
		public static void Check(HttpListenerContext context)
		{
			var appId = context.Request.QueryString["appId"];
			if (!Version.TryParse(context.Request.QueryString["version"] ?? "", out _))
			{
				Program.Reply(context, 400, "The current version is missing or not a version.");
				return;
			}

			var catalogue = JsonConvert.DeserializeObject<Dictionary<string, List<Release>>>(
				File.ReadAllText(Path.Combine(Program.Root, "versions.json")));
			if (appId == null || !catalogue.TryGetValue(appId, out var releases) || releases.Count == 0)
			{
				Program.Reply(context, 404, $"The app {appId} is not in the catalogue.");
				return;
			}

			var latest = releases.OrderBy(r => r.Version).Last();
			Program.Reply(context, 200, JsonConvert.SerializeObject(new
			{
				Latest = new { Version = latest.Version.ToString() },
				LatestInstallerUrl = latest.InstallerUrl
			}), "application/json");
		}

		private class Release
		{
			public Version Version { get; set; }
			public string InstallerUrl { get; set; }
		}
	}
}
