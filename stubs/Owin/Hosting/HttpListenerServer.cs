// Stands in for the HttpListener server of Microsoft.Owin.Host.HttpListener: accepts requests and
// runs each one through the pipeline on the thread pool.
using System;
using System.Net;
using System.Threading.Tasks;

namespace Microsoft.Owin.Hosting
{
    internal sealed class HttpListenerServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly OwinMiddleware _pipeline;

        public HttpListenerServer(string url, OwinMiddleware pipeline)
        {
            _pipeline = pipeline;
            _listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            _listener.Start();
            Task.Run(AcceptAsync);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task AcceptAsync()
        {
            while (true)
            {
                HttpListenerContext listenerContext;
                try
                {
                    listenerContext = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    return;
                }

                var _ = Task.Run(() => HandleAsync(listenerContext));
            }
        }

        private async Task HandleAsync(HttpListenerContext listenerContext)
        {
            var context = new OwinContext(listenerContext.Request);
            var response = (OwinResponse)context.Response;
            try
            {
                await _pipeline.Invoke(context).ConfigureAwait(false);
            }
            catch (Exception)
            {
                response.Reset(500);
            }

            try
            {
                await response.SendAsync(listenerContext.Response, listenerContext.Request.HttpMethod == "HEAD").ConfigureAwait(false);
            }
            catch (Exception)
            {
                // The client went away or the file could not be read: drop the connection.
                listenerContext.Response.Abort();
            }
        }
    }
}
