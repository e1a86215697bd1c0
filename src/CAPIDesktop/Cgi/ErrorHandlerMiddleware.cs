using System.Diagnostics.CodeAnalysis;
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Owin;
using System.IO;
using System.Text;
using CAPIDesktop.Utils;

namespace CAPIDesktop.Cgi
{
    //Used to route error handling through CapiTrace's error handlers
    [ExcludeFromCodeCoverage]
    public class ErrorHandlerMiddleware : OwinMiddleware
    {
        public ErrorHandlerMiddleware(OwinMiddleware next)
            : base(next)
        { }

        /// <summary>
        /// Logs every unhandled request failure with the URL, headers and body, then rethrows so
        /// the OWIN pipeline still handles it.
        /// </summary>
        public override async Task Invoke(IOwinContext context)
        {
            try
            {
                await Next.Invoke(context);
            }
            catch (Exception ex)
            {
                string body = "";
                try
                {
                    // The reader is told to leave the body stream open, so disposing it here does
                    // not close the request stream.
                    using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8, false, 4096, true))
                    {
                        body = await reader.ReadToEndAsync();
                    }
                }
                catch
                {
                    // ignore body read issues
                }

                CapiTrace.WriteError(ex,
                    $"OWIN server failure. Request URL: '{context.Request.Uri}' with headers:\n" +
                    $"{string.Join("\n", context.Request.Headers.Select(h => h.Key + " - " + string.Join(", ", h.Value)))}" +
                    $"\nwith body {body}"
                );
                // A bare throw keeps the original stack trace.
                throw;
            }
        }
    }
}
