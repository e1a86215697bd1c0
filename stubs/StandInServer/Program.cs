// Stand-in for the servers the programs talk to: each one is a handler in its own file; other paths are plain files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace StandInServer
{
	/// <summary>
	/// StandInServer.exe --port N --root DIR: listens on 127.0.0.1:N and hands each request to the stand-in
	/// server of its path; any other path is a file under DIR/files.
	/// </summary>
	public static class Program
	{
		/// <summary>The folder each stand-in reads its input from.</summary>
		public static string Root;

		private static readonly Dictionary<string, Action<HttpListenerContext>> Handlers = new Dictionary<string, Action<HttpListenerContext>>
		{
			["/v1.2/Logs/Upload"] = LogServer.Upload,
			["/health"] = VersionChecker.Health,
			["/versions/check"] = VersionChecker.Check,
			["/capi.pl"] = ProjectServer.CapiPl
		};

		public static void Main(string[] args)
		{
			var port = int.Parse(args[Array.IndexOf(args, "--port") + 1]);
			Root = Path.GetFullPath(args[Array.IndexOf(args, "--root") + 1]);

			var listener = new HttpListener();
			listener.Prefixes.Add($"http://127.0.0.1:{port}/");
			listener.Start();
			Console.WriteLine($"Listening on http://127.0.0.1:{port}/ with root {Root}");

			while (true)
			{
				var context = listener.GetContext();
				Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.PathAndQuery}");
				try
				{
					if (Handlers.TryGetValue(context.Request.Url.AbsolutePath, out var handler))
						handler(context);
					else
						ServeFile(context);
				}
				catch (Exception ex)
				{
					Reply(context, 500, ex.Message);
				}
				context.Response.Close();
			}
		}

		public static void Reply(HttpListenerContext context, int status, string text, string contentType = "text/plain")
		{
			var bytes = Encoding.UTF8.GetBytes(text);
			context.Response.StatusCode = status;
			context.Response.ContentType = contentType;
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
		}

		public static JObject ReadJson(HttpListenerContext context)
		{
			using (var reader = new StreamReader(context.Request.InputStream))
				return JObject.Parse(reader.ReadToEnd());
		}

		public static byte[] Sha256(byte[] data)
		{
			using (var sha256 = SHA256.Create())
				return sha256.ComputeHash(data);
		}

		/// <summary>Base64url without padding, as the app encodes data and checksums.</summary>
		public static string Encode(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

		public static byte[] Decode(string text)
		{
			text = text.Replace('-', '+').Replace('_', '/');
			return Convert.FromBase64String(text + new string('=', (4 - text.Length % 4) % 4));
		}

		private static void ServeFile(HttpListenerContext context)
		{
			var path = Path.Combine(Root, "files", Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
			if (!File.Exists(path))
			{
				Reply(context, 404, "No such file: " + context.Request.Url.AbsolutePath);
				return;
			}

			context.Response.ContentType = path.EndsWith(".json") ? "application/json" : "application/octet-stream";
			using (var file = File.OpenRead(path))
				file.CopyTo(context.Response.OutputStream);
		}
	}
}
