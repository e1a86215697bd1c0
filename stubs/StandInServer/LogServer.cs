// Stand-in for the log upload server that the desktop app's sendlogs posts its log to (UploadLogsUrl).
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandInServer
{
	/// <summary>
	/// POST /v1.2/Logs/Upload with a LogUploadApiRequest: "data" is the gzipped log and "checksum" the SHA-256 of
	/// those gzipped bytes, both base64url. A matching upload is stored as ROOT/logs/DEVICE_ID-TIME.log (the unpacked
	/// log) beside DEVICE_ID-TIME.json (the other fields); the answer is {"result":true}, else {"result":false,"error":...}.
	/// </summary>
	public static class LogServer
	{
		public static void Upload(HttpListenerContext context)
		{
			var upload = Program.ReadJson(context);
			var data = Program.Decode((string)upload["data"]);
			var checksum = Program.Encode(Program.Sha256(data));
			if (checksum != (string)upload["checksum"])
			{
				Answer(context, false, $"The checksum {upload["checksum"]} does not match the data's {checksum}.");
				return;
			}

			var name = Path.Combine(Directory.CreateDirectory(Path.Combine(Program.Root, "logs")).FullName,
				$"{upload["device_id"]}-{DateTime.UtcNow:yyyyMMddHHmmssfff}");
			using (var log = File.Create(name + ".log"))
			using (var gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
				gzip.CopyTo(log);
			upload.Remove("data");
			File.WriteAllText(name + ".json", upload.ToString());
			Console.WriteLine($"Stored the log in {name}.log");
			Answer(context, true, null);
		}

		private static void Answer(HttpListenerContext context, bool result, string error) =>
			Program.Reply(context, 200, JsonConvert.SerializeObject(new { result, error }), "application/json");
	}
}
