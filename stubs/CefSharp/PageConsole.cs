// Stand-in for CefSharp (the Chromium browser is a renderer, not rebuilt here): the page's side
// is played on the console. Scripts run in the page go to standard output; each standard input
// line is a call from the page on an object registered in the newest open browser, e.g.
// external.GetLocation("k1", true, 5000), and its result goes to standard output.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CefSharp.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CefSharp
{
    internal static class PageConsole
    {
        // name.Method(arguments), with an optional trailing semicolon.
        private static readonly Regex callPattern = new Regex(
            @"^([A-Za-z_$][\w$]*)\s*\.\s*([A-Za-z_$][\w$]*)\s*\((.*)\)\s*;?$");

        private static readonly object writeLock = new object();
        private static readonly List<ChromiumWebBrowser> openBrowsers = new List<ChromiumWebBrowser>();
        private static Thread reader;

        /// <summary>
        /// Writes one line to the current Console.Out (looked up at each call, so a writer set by
        /// Console.SetOut is used).
        /// </summary>
        public static void WriteLine(string line)
        {
            lock (writeLock)
            {
                var output = Console.Out;
                output.WriteLine(line);
                output.Flush();
            }
        }

        public static void Open(ChromiumWebBrowser browser)
        {
            lock (openBrowsers)
            {
                openBrowsers.Add(browser);
                if (reader == null)
                {
                    reader = new Thread(ReadCalls) { IsBackground = true, Name = "CefSharp page input" };
                    reader.Start();
                }
            }
        }

        public static void Close(ChromiumWebBrowser browser)
        {
            lock (openBrowsers)
            {
                openBrowsers.Remove(browser);
            }
        }

        private static void ReadCalls()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                var call = line.Trim();
                if (call.Length > 0)
                {
                    // Like the real asynchronous binding, the call runs on a pool thread, not the
                    // UI thread.
                    Task.Run(() => AnswerAsync(call));
                }
            }
        }

        private static async Task AnswerAsync(string call)
        {
            string answer;
            try
            {
                answer = JsonConvert.SerializeObject(await CallAsync(call).ConfigureAwait(false));
            }
            catch (Exception e)
            {
                answer = "error: " + e.Message;
            }
            WriteLine(call + " => " + answer);
        }

        private static Task<object> CallAsync(string call)
        {
            var match = callPattern.Match(call);
            if (!match.Success)
            {
                throw new FormatException("expected name.Method(arguments)");
            }
            var objectName = match.Groups[1].Value;
            var methodName = match.Groups[2].Value;
            var arguments = JArray.Parse("[" + match.Groups[3].Value + "]");

            ChromiumWebBrowser browser;
            lock (openBrowsers)
            {
                browser = openBrowsers.LastOrDefault();
            }
            if (browser == null)
            {
                throw new InvalidOperationException("no browser is open");
            }
            var binding = browser.FindBinding(objectName);
            if (binding == null)
            {
                throw new InvalidOperationException($"no object '{objectName}' is registered in the newest browser");
            }
            return binding.CallAsync(methodName, arguments);
        }
    }
}
