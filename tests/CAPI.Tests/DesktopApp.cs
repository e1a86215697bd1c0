using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Autofac;
using CAPIDesktop;
using CAPIDesktop.Forms;
using CAPIDesktop.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CAPI.Tests
{
    /// <summary>
    /// The desktop app started once in this process as ProgramApplicationServices starts it, its
    /// home under a temp folder and its main form on a UI thread of its own.
    /// </summary>
    internal static class DesktopApp
    {
        public static readonly IContainer Container;
        public static readonly IContext Context;
        public static readonly MainForm MainForm;
        public static readonly ICapiBridge Bridge;
        private static readonly ScriptRecorder scripts = new ScriptRecorder(Console.Out);

        /// <summary>Called with each script line as the app sends it, on the app's thread (which waits for it).</summary>
        public static Action<string> OnScript;

        static DesktopApp()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Programs.NewFolder());
            Console.SetOut(scripts);
            var app = new ProgramApplicationServices();
            Call(app, "AppStartup", null, null);
            var container = (IContainer)typeof(ProgramApplicationServices)
                .GetField("container", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
            Container = container;
            Context = Container.Resolve<IContext>();
            Bridge = Container.Resolve<ICapiBridge>();

            // The UI thread must not touch this class's statics while this constructor runs.
            MainForm form = null;
            var created = new ManualResetEventSlim();
            var ui = new Thread(() =>
            {
                form = container.Resolve<MainForm>();
                created.Set();
                Application.Run(form);
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            created.Wait();
            MainForm = form;
        }

        public static object Call(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);

        /// <summary>
        /// Runs a page's call through the bridge and returns its final reply, once its task has left the queue
        /// (a task replies before it ends, and a sync sent while one is still queued is dropped).
        /// </summary>
        public static JObject Execute(string action, object args = null)
        {
            var callbackKey = Guid.NewGuid().ToString("n");
            Bridge.Execute(action, callbackKey, JsonConvert.SerializeObject(args ?? new { }));
            var reply = Reply(callbackKey);
            if (!Programs.WaitFor(() => !Bridge.HasTask(t => t.CallbackKey == callbackKey)))
                throw new TimeoutException("Task still queued for " + callbackKey);
            return reply;
        }

        /// <summary>The final reply sent for callbackKey, waiting for it up to a minute.</summary>
        public static JObject Reply(string callbackKey) =>
            scripts.WaitFor(callbackKey, TimeSpan.FromMinutes(1)) ?? throw new TimeoutException("No reply for " + callbackKey);

        /// <summary>Every script the app has sent to its page so far.</summary>
        public static List<string> Scripts => scripts.Lines;

        public static string Log => File.ReadAllText(Path.Combine(Context.PathsProvider.LogDirectory, "logs.log"));

        /// <summary>Records each line written to standard output (where the browser stand-in writes scripts).</summary>
        private class ScriptRecorder : TextWriter
        {
            private const string ReplyCall = "Capi.ReceiveFromExternal(";
            private readonly TextWriter inner;
            private readonly StringBuilder line = new StringBuilder();
            public readonly List<string> Lines = new List<string>();

            public ScriptRecorder(TextWriter inner) => this.inner = inner;

            public override Encoding Encoding => inner.Encoding;

            public override void Write(char value)
            {
                inner.Write(value);
                lock (Lines)
                {
                    if (value == '\n')
                    {
                        Lines.Add(line.ToString().TrimEnd('\r'));
                        line.Clear();
                        OnScript?.Invoke(Lines[Lines.Count - 1]);
                        Monitor.PulseAll(Lines);
                    }
                    else
                    {
                        line.Append(value);
                    }
                }
            }

            public JObject WaitFor(string callbackKey, TimeSpan timeout)
            {
                var end = DateTime.UtcNow + timeout;
                var seen = 0;
                lock (Lines)
                {
                    while (true)
                    {
                        for (; seen < Lines.Count; seen++)
                        {
                            if (!Lines[seen].StartsWith(ReplyCall)) continue;
                            var reply = JObject.Parse(Lines[seen].Substring(ReplyCall.Length, Lines[seen].Length - ReplyCall.Length - 2));
                            if ((string)reply["callbackKey"] == callbackKey && (bool)reply["final"]) return reply;
                        }
                        var left = end - DateTime.UtcNow;
                        if (left <= TimeSpan.Zero || !Monitor.Wait(Lines, left)) return null;
                    }
                }
            }
        }
    }
}
