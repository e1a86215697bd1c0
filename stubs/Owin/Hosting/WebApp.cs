// Stands in for Microsoft.Owin.Hosting.WebApp: starts a self-hosted pipeline on HttpListener.
using System;
using Owin;

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        /// <summary>
        /// Builds the pipeline with startup and listens on url (e.g. "http://localhost:8080") until
        /// the returned object is disposed.
        /// </summary>
        public static IDisposable Start(string url, Action<IAppBuilder> startup)
        {
            var builder = new AppBuilder();
            startup(builder);
            return new HttpListenerServer(url, builder.Build());
        }
    }
}
