using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CAPI.Tests
{
    /// <summary>
    /// The stand-in project server on a free port, its root a copy of the sample project under a name of this run's
    /// own; on dispose the app forgets the project and the server stops.
    /// </summary>
    internal sealed class ProjectServerRun : IDisposable
    {
        public readonly string Root = Programs.NewFolder();
        public readonly string Project = "p" + Guid.NewGuid().ToString("n").Substring(0, 8);
        public readonly int Port = Programs.FreePort();
        private Process _process;

        public ProjectServerRun(string password = null)
        {
            var sample = Path.Combine(Programs.Root, "stubs", "StandInServer", "sample", "projects", "demo");
            foreach (var file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                var copy = Path.Combine(Root, "projects", Project, file.Substring(sample.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            if (password != null) File.WriteAllText(Path.Combine(Root, "password"), password);
            Start();
        }

        public string Link => $"http://127.0.0.1:{Port}/{Project}";

        public void Start()
        {
            _process = Programs.StartMono(Path.Combine(Programs.Output("stubs/StandInServer"), "StandInServer.exe"), $"--port {Port} --root {Root}");
            Assert.True(Programs.WaitFor(() =>
            {
                try { using (new TcpClient("127.0.0.1", Port)) return true; }
                catch (SocketException) { return false; }
            }));
        }

        public void Stop()
        {
            _process.Kill();
            _process.WaitForExit();
        }

        public void Dispose()
        {
            Page.Value("forceremoveproject", new { projectlink = Link });
            Stop();
        }
    }

    /// <summary>The page's calls through the bridge, by the kind of reply expected.</summary>
    internal static class Page
    {
        public static JToken Value(string action, object args = null)
        {
            var reply = DesktopApp.Execute(action, args);
            Assert.True((bool)reply["success"], (string)reply["error"]);
            return reply["value"];
        }

        public static string Error(string action, object args = null)
        {
            var reply = DesktopApp.Execute(action, args);
            Assert.False((bool)reply["success"]);
            return (string)reply["error"];
        }

        public static List<string> Links() => Value("getprojectlinks").Select(p => (string)p["link"]).ToList();
    }
}
