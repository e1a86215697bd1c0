// Stand-in for CefSharp (the Chromium browser is a renderer, not rebuilt here): the binding
// options and the event arguments the app reads.
using System;

namespace CefSharp
{
    public class BindingOptions
    {
        public bool CamelCaseJavascriptNames { get; set; }
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public LoadingStateChangedEventArgs(bool isLoading)
        {
            IsLoading = isLoading;
        }

        public bool IsLoading { get; }
    }

    public class ConsoleMessageEventArgs : EventArgs
    {
        public ConsoleMessageEventArgs(string message, string source, int line)
        {
            Message = message;
            Source = source;
            Line = line;
        }

        public string Message { get; }

        public string Source { get; }

        public int Line { get; }
    }
}
