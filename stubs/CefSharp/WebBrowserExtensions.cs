// Stand-in for CefSharp (the Chromium browser is a renderer, not rebuilt here): running a script
// in the page writes the script to standard output instead.
namespace CefSharp
{
    public static class WebBrowserExtensions
    {
        /// <summary>
        /// Writes the script to standard output as one line (line breaks become spaces).
        /// </summary>
        public static void ExecuteScriptAsync(this IWebBrowser browser, string script)
        {
            PageConsole.WriteLine(script.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' '));
        }
    }
}
