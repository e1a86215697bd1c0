// Stand-in for CefSharp (the Chromium browser is a renderer, not rebuilt here): the global
// Cef start-up and shutdown calls and settings, which have nothing to start here.
namespace CefSharp
{
    public static class Cef
    {
        public static void EnableHighDPISupport()
        {
        }

        public static void Initialize()
        {
        }

        public static void Shutdown()
        {
        }
    }

    public static class CefSharpSettings
    {
        public static bool ShutdownOnExit { get; set; }

        public static bool WcfEnabled { get; set; }

        public static bool LegacyJavascriptBindingEnabled { get; set; }
    }
}
