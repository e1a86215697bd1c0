// Stand-in for the project server that the desktop app asks at {scheme}://{authority}/capi.pl.
using System;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace StandInServer
{
	/// <summary>
	/// POST /capi.pl with a JSON request { "action": ..., "password": ..., ... } answers JSON with result, error and action.
	/// One server is one project server: its password is ROOT/password (none when absent); its projects are the
	/// sub-directories of ROOT/projects (a link's path names one), each study a sub-directory of its project.
	/// A request without the right password is answered { "action": "verify_password", "match": false }.
	/// </summary>
	public static class ProjectServer
	{
		public static void CapiPl(HttpListenerContext context)
		{
			JObject request;
			using (var reader = new StreamReader(context.Request.InputStream))
				request = JObject.Parse(reader.ReadToEnd());
			var action = (string)request["action"];
			Console.WriteLine($"  {action} {request["sub_directory"] ?? request["study_path"]}");

			var passwordFile = Path.Combine(Program.Root, "password");
			var password = File.Exists(passwordFile) ? File.ReadAllText(passwordFile).Trim() : null;
			if (password != null && (string)request["password"] != password)
			{
				Answer(context, new JObject { ["result"] = true, ["action"] = "verify_password", ["match"] = false });
				return;
			}

			JObject answer;
			switch (action)
			{
				case "verify_password":
					answer = new JObject { ["match"] = true };
					break;
				case "list_studies":
					answer = ListStudies((string)request["sub_directory"]);
					break;
				default:
					answer = new JObject { ["result"] = false, ["error"] = $"Unknown action {action}." };
					break;
			}
			answer["result"] = answer["result"] ?? true;
			answer["action"] = action;
			Answer(context, answer);
		}

		/// <summary>The studies of the project ROOT/projects/SUB_DIRECTORY, or a directory error.</summary>
		private static JObject ListStudies(string subDirectory)
		{
			var project = Path.Combine(Program.Root, "projects", subDirectory ?? "");
			if (string.IsNullOrEmpty(subDirectory) || !Directory.Exists(project))
				return new JObject { ["directory_error"] = true, ["error"] = $"There is no project at /{subDirectory}." };

			return new JObject
			{
				["project_name"] = subDirectory,
				["studies"] = new JArray(Directory.GetDirectories(project).OrderBy(d => d).Select(d => new JObject
				{
					["study_name"] = Path.GetFileName(d),
					["study_path"] = subDirectory + "/" + Path.GetFileName(d)
				}))
			};
		}

		private static void Answer(HttpListenerContext context, JObject answer) =>
			Program.Reply(context, 200, answer.ToString(), "application/json");
	}
}
