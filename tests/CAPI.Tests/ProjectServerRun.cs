using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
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

        /// <summary>The sample study on the server, on the device and what the server received for it.</summary>
        public string Study => Path.Combine(Root, "projects", Project, "demo");
        public string Local => Path.Combine(DesktopApp.Context.PathsProvider.FilesDirectory, "projects", Project, "demo");
        public string Database => Path.Combine(Local, "admin", "demo.sqlite");
        public string Received => Path.Combine(Root, "received", Project, "demo");

        /// <summary>Adds the project and lists the surveys with the server's; returns the sample study's id.</summary>
        public string AddStudy()
        {
            Page.Value("loadproject", new { projectlink = Link });
            return (string)Page.Value("getsurveylist", new { manual_save = true }).Single(s => (string)s["project_link"] == Link)["id"];
        }

        /// <summary>Runs the SQL on the database and returns the first column of its rows.</summary>
        public static List<long> Sql(string database, string sql)
        {
            var values = new List<long>();
            using (var connection = new SQLiteConnection($"Data Source={database}").OpenAndReturn())
            using (var reader = new SQLiteCommand(sql, connection).ExecuteReader())
                while (reader.Read())
                    values.Add(reader.GetInt64(0));
            return values;
        }

        public void Start()
        {
            _process = Programs.StartStandInServer(Port, Root);
        }

        public void Stop()
        {
            if (!_process.HasExited) _process.Kill();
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

        /// <summary>Syncs the survey and returns its final status, or its error.</summary>
        public static string Sync(string id)
        {
            var reply = DesktopApp.Execute("syncsurvey", new { survey_id = id });
            return (string)((bool)reply["success"] ? reply["value"]["status"] : reply["error"]);
        }

        public static List<string> Links() => Value("getprojectlinks").Select(p => (string)p["link"]).ToList();
    }
}
