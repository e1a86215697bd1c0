// Stand-in for the project server that the desktop app asks at {scheme}://{authority}/capi.pl.
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.IO.Compression;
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
	/// A study (STUDY_PATH = project/study) brings its files; its database is made on the device from its schema
	/// admin/S.sql by the survey engine's admin.pl (apply_changes). What devices upload is kept under
	/// ROOT/received/STUDY_PATH: a data upload or a backup as VERSION.part while it comes in, then as VERSION.sqlite
	/// (backup-VERSION.sqlite); info.json there, when present, adds to the study_info_sync answer.
	/// </summary>
	public static class ProjectServer
	{
		public static void CapiPl(HttpListenerContext context)
		{
			var request = Program.ReadJson(context);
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
				case "study_list_files":
					answer = ListFiles(request);
					break;
				case "download_study":
					Download(context, request);
					return;
				case "study_respondent_check":
					answer = new JObject { ["respondents"] = new JArray(Received(request).SelectMany(f => Respondents(f, (string)request["study_name"]))
						.GroupBy(r => r.Key).Select(g => new JObject { ["sys_RespNum"] = g.Key, ["sys_EndTimeStamp"] = g.Max(r => r.Value) })) };
					break;
				case "study_data_upload_status":
				case "study_backup_status":
					var part = Part(request);
					answer = new JObject { ["offset"] = File.Exists(part) ? new FileInfo(part).Length : 0 };
					break;
				case "study_data_upload":
				case "study_backup":
					answer = Upload(request);
					break;
				case "monitor_check":
					answer = new JObject { ["finished"] = File.Exists(Path.Combine(ReceivedFolder(request), request["mid"] + ".sqlite")) };
					break;
				case "study_info_sync":
					var info = Path.Combine(ReceivedFolder(request), "info.json");
					answer = File.Exists(info) ? JObject.Parse(File.ReadAllText(info)) : new JObject();
					answer["server_timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
					answer["delete_respondents"] = answer["delete_respondents"] ?? new JArray();
					break;
				case "study_info_ack":
					File.AppendAllText(Path.Combine(ReceivedFolder(request), "deleted_respondents.txt"), request["deleted_respondents"] + "\n");
					answer = new JObject();
					break;
				default:
					answer = Error($"Unknown action {action}.");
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

		/// <summary>Whether the study exists, and its files with their size and checksum.</summary>
		private static JObject ListFiles(JObject request)
		{
			var study = StudyFolder(request);
			if (!Directory.Exists(study))
				return new JObject { ["exists"] = false, ["study_files"] = new JArray() };

			return new JObject
			{
				["exists"] = true,
				["study_files"] = new JArray(Directory.GetFiles(study, "*", SearchOption.AllDirectories).OrderBy(f => f)
					.Select(f => new JObject
					{
						["name"] = f.Substring(study.Length + 1).Replace('\\', '/'),
						["size"] = new FileInfo(f).Length,
						["checksum"] = Program.Encode(Program.Sha256(File.ReadAllBytes(f)))
					}))
			};
		}

		/// <summary>An octet stream: for each file asked for, the length of its gzip bytes (64 bits, big-endian) and the bytes.</summary>
		private static void Download(HttpListenerContext context, JObject request)
		{
			context.Response.ContentType = "application/octet-stream";
			foreach (var name in request["study_files"].Select(f => (string)f))
			{
				var file = Path.Combine(StudyFolder(request), name.TrimStart('/'));
				var zipped = new MemoryStream();
				if (File.Exists(file))
					using (var zipper = new GZipStream(zipped, CompressionMode.Compress, true))
						zipper.Write(File.ReadAllBytes(file), 0, (int)new FileInfo(file).Length);
				var length = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(zipped.Length));
				context.Response.OutputStream.Write(length, 0, length.Length);
				zipped.WriteTo(context.Response.OutputStream);
			}
		}

		/// <summary>
		/// A chunk at the offset the server holds, with its checksum and length. The last one (finalize, or last for a
		/// backup) checks the whole length and the SQLite header, then keeps header and unzipped data as an SQLite file.
		/// </summary>
		private static JObject Upload(JObject request)
		{
			var part = Part(request);
			var held = File.Exists(part) ? new FileInfo(part).Length : 0;
			if (request["data"] != null)
			{
				var data = Program.Decode((string)request["data"]);
				if ((long)request["offset"] != held)
					return Error($"The upload is at offset {held}, not {request["offset"]}.");
				if (data.Length != (long)request["length"] || Program.Encode(Program.Sha256(data)) != (string)request["checksum"])
					return Error("The chunk's length or checksum does not match its data.");
				using (var file = new FileStream(part, FileMode.Append))
					file.Write(data, 0, data.Length);
				held += data.Length;
			}
			if (request["finalize"] == null && request["last"]?.Value<bool>() != true)
				return new JObject();

			var header = Program.Decode((string)request["sqlite_header"]);
			if (held != (long)(request["final_length"] ?? request["length"]) || Program.Encode(Program.Sha256(header)) != (string)request["sqlite_header_checksum"])
				return Error("The upload's length or SQLite header does not match.");
			var sqlite = part.Replace(".part", ".sqlite");
			using (var database = File.Create(sqlite))
			using (var zipped = new GZipStream(File.OpenRead(part), CompressionMode.Decompress))
			{
				database.Write(header, 0, header.Length);
				zipped.CopyTo(database);
			}
			File.Delete(part);
			return new JObject { ["mid"] = Path.GetFileNameWithoutExtension(sqlite) };
		}

		/// <summary>Respondent numbers and end times of an uploaded study database.</summary>
		private static IEnumerable<KeyValuePair<long, long>> Respondents(string database, string study)
		{
			using (var connection = new SQLiteConnection($"Data Source={database};Read Only=True").OpenAndReturn())
			using (var reader = new SQLiteCommand($"SELECT sys_RespNum, sys_EndTimeStamp FROM `{study}_data1`", connection).ExecuteReader())
				while (reader.Read())
					yield return new KeyValuePair<long, long>(reader.GetInt64(0), reader.GetInt64(1));
		}

		private static string StudyFolder(JObject request) => Path.Combine(Program.Root, "projects", (string)request["study_path"]);

		private static string ReceivedFolder(JObject request) =>
			Directory.CreateDirectory(Path.Combine(Program.Root, "received", (string)request["study_path"])).FullName;

		/// <summary>The data uploads received for the study.</summary>
		private static IEnumerable<string> Received(JObject request) =>
			Directory.GetFiles(ReceivedFolder(request), "*.sqlite").Where(f => !Path.GetFileName(f).StartsWith("backup-"));

		private static string Part(JObject request) =>
			Path.Combine(ReceivedFolder(request), (((string)request["action"]).StartsWith("study_backup") ? "backup-" : "") + request["version"] + ".part");

		private static JObject Error(string error) => new JObject { ["result"] = false, ["error"] = error };

		private static void Answer(HttpListenerContext context, JObject answer) =>
			Program.Reply(context, 200, answer.ToString(), "application/json");
	}
}
