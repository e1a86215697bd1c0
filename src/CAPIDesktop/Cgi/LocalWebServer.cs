/*
 * Hosts the app's local HTTP server on localhost, at the port from PortSingleton, with an OWIN
 * pipeline built once in the constructor. Each request passes the error handler first. Paths
 * ending in .pl or .cgi branch to PerlCgiMiddleware, and everything else goes to two static file
 * servers: the app UI directory first, then the projects directory. Disposing the instance stops
 * the server.
 */
using Microsoft.Owin.Hosting;
using Owin;
using Serilog;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Microsoft.Owin.FileSystems;
using Microsoft.Owin.StaticFiles;
using CAPIDesktop.Interfaces;
using CAPIDesktop.Utils;

namespace CAPIDesktop.Cgi
{
    [ExcludeFromCodeCoverage]
    public class LocalWebServer : IDisposable
    {
        private readonly IDisposable _webServer;

        public LocalWebServer(IContext context, IStudyDal studyDal)
        {
            var projectFilesPath = Path.Combine(context.PathsProvider.FilesDirectory, "projects");
            var baseAddress = $"http://localhost:{PortSingleton.Port}";

            // WebApp.Start begins listening at once and returns the handle that Dispose releases.
            _webServer = WebApp.Start(baseAddress, appBuilder =>
            {
                appBuilder.Use<ErrorHandlerMiddleware>();

                // Legacy native CAPI used PERL to handled CGI calls - this exe has been replaced with a middleware
                // written in C# that can handled the scenarios that surveys use.
                appBuilder.MapWhen(owinContext =>
                {
                    var perlExtensionMatch = false;
                    var path = owinContext.Request.Path.HasValue ? owinContext.Request.Path.Value : null;

                    // The match is case-sensitive, so survey.PL is not routed here. Requests that
                    // MapWhen sends to this branch never reach the file servers below.
                    if (path != null && (path.EndsWith(".pl") || path.EndsWith(".cgi")))
                    {
                        // File ends in .pl or .cgi, handle the request
                        perlExtensionMatch = true;
                    }

                    return perlExtensionMatch;
                }, app => app.Use<PerlCgiMiddleware>(context, studyDal));

                // The UI directory is tried first, so a file found in both places is served from
                // it, and requests with no match there fall through to the projects server.
                // Default files let a directory path serve its default document, and directory
                // listings stay off.
                appBuilder.UseFileServer(new FileServerOptions()
                {
                    EnableDefaultFiles = true,
                    EnableDirectoryBrowsing = false,
                    FileSystem = new PhysicalFileSystem(context.PathsProvider.AppUiDirectory)
                });

                appBuilder.UseFileServer(new FileServerOptions
                {
                    EnableDefaultFiles = true,
                    EnableDirectoryBrowsing = false,
                    FileSystem = new PhysicalFileSystem(projectFilesPath)
                });
            });
            
            // Removes the trace listener registered under this name from the global Trace
            // listeners.
            Trace.Listeners.Remove("HostingTraceListener");

            CapiTrace.WriteInfo($"Started Owin Server: {baseAddress}");
        }

        public void Dispose()
        {
            _webServer.Dispose();
        }
    }
}
