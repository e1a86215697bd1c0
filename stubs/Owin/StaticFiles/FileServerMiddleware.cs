// Stands in for the static file middleware of Microsoft.Owin.StaticFiles: answers GET and HEAD with
// a file from the options' file system, or passes the request on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Owin.StaticFiles
{
    internal sealed class FileServerMiddleware : OwinMiddleware
    {
        private static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html" },
            { ".htm", "text/html" },
            { ".js", "application/javascript" },
            { ".css", "text/css" },
            { ".json", "application/json" },
            { ".png", "image/png" },
            { ".jpg", "image/jpeg" },
            { ".jpeg", "image/jpeg" },
            { ".gif", "image/gif" },
            { ".svg", "image/svg+xml" },
            { ".ico", "image/x-icon" },
            { ".ttf", "font/ttf" },
            { ".woff", "font/woff" },
            { ".woff2", "font/woff2" },
            { ".txt", "text/plain" },
        };

        private readonly FileServerOptions _options;

        public FileServerMiddleware(OwinMiddleware next, FileServerOptions options)
            : base(next)
        {
            _options = options;
        }

        public override Task Invoke(IOwinContext context)
        {
            var method = context.Request.Method;
            if ((method == "GET" || method == "HEAD")
                && _options.FileSystem != null
                && _options.FileSystem.TryMapFile(context.Request.Path.Value, _options.EnableDefaultFiles, out var filePath))
            {
                context.Response.StatusCode = 200;
                // Files with an extension missing from this short table are still served, as
                // application/octet-stream, whereas Microsoft.Owin.StaticFiles by default passes
                // unknown file types on to the next stage.
                context.Response.Headers["Content-Type"] = ContentTypes.TryGetValue(Path.GetExtension(filePath), out var contentType)
                    ? contentType
                    : "application/octet-stream";
                ((OwinResponse)context.Response).SendFile(filePath);
                return Task.CompletedTask;
            }

            return Next.Invoke(context);
        }
    }
}
