/*
 * Sends the app's HTTP requests and turns failures into exception types. PostLocalApiCall posts
 * form data to the local admin module once. PostApiCall and PostDownloadCall run their core
 * methods in a loop of up to five attempts, with a delay between attempts. Each core method checks
 * connectivity (localhost URLs are skipped), builds a new HttpClient through CreateClient, and
 * maps 407, 404, other non-success codes, content types and transport errors to
 * HttpNotFoundException or RestHandlerException. A download returns a NetworkStream that owns the
 * client and the response. The handler also re-checks connectivity on every receive-progress
 * event.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Handlers;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Threading.Tasks;
using BRASATEC.Desktop.Wpf.Capi.App.Extensions;
using BRASATEC.Desktop.Wpf.Capi.App.Interfaces;
using BRASATEC.Desktop.Wpf.Capi.App.Models.Json;

namespace BRASATEC.Desktop.Wpf.Capi.App.Utils
{
    [ExcludeFromCodeCoverage]
    internal class RestHandler : IRestHandler
    {
        /// <summary>
        /// Counts total attempts, including the first one: 5 attempts means up to 4 delays.
        /// </summary>
        private const int WebRequestMaxRetries = 5;

        private readonly IContext _context;
        private readonly TimeSpan _webRequestTimeout;

        public RestHandler(IContext context)
        {
            _context = context;
            // Used as each JSON client's timeout and as the header-wait cancellation for
            // downloads; for example, SyncTimeoutMinutes = 3 gives 3 minutes.
            _webRequestTimeout = TimeSpan.FromMinutes(context.Settings.SyncTimeoutMinutes);
        }

        /// <summary>
        /// A single attempt with no connectivity check, unlike PostApiCall.
        /// </summary>
        public async Task<TResponse> PostLocalApiCall<TResponse>(string url, IDictionary<string, string> postBody) where TResponse : ApiResponse
        {
            try {
                using (var httpClient = CreateClient(_webRequestTimeout))
                using (var response = await httpClient.PostAsync(url, new FormUrlEncodedContent(postBody)).ConfigureAwait(false)) {
                    // 404 is tested before the general success check, so it surfaces as
                    // HttpNotFoundException carrying the URL. The catch clauses below do not
                    // intercept it, so it reaches the caller unchanged.
                    if (response.StatusCode == HttpStatusCode.NotFound) {
                        throw new HttpNotFoundException(url);
                    }

                    if (!response.IsSuccessStatusCode) {
                        throw new RestHandlerException($"The device's admin module could not be reached with response: ({(int)response.StatusCode}) {response.ReasonPhrase}", url, postBody.Join());
                    }

                    var contentType = response.Content.Headers.ContentType?.MediaType;
                    // Only the two JSON media types are accepted. A missing Content-Type gives
                    // null, which fails here, and the message then shows an empty type.
                    if (contentType != UtilConstants.JsonContentType && contentType != UtilConstants.JsonContentTypeUtf8) {
                        throw new RestHandlerException("The device's admin module returned an unexpected content type " + contentType + ".");
                    }
                                                                      
                    // Read response and cast to selected Response object
                    var apiResponse = await response.Content.ReadAsAsync<TResponse>().ConfigureAwait(false);
                    if (!apiResponse.IsSuccess) {
                        throw new RestHandlerException("The device's admin module returned the following error message: " + apiResponse.Error, url, postBody.Join());
                    }

                    return apiResponse;
                }
            }
            catch (HttpRequestException ex) {
                // HttpClient reports its own Timeout as TaskCanceledException, which the next
                // clause turns into a timeout message.
                throw new RestHandlerException("An error occurred while communicating with the device's admin module.", ex);
            }
            catch (TaskCanceledException) {
                throw new RestHandlerException("Connection timed out while communicating with the device's admin module.");
            }
        }

        public async Task<TResponse> PostApiCall<TRequest, TResponse>(string url, TRequest requestBody, bool checkForPasswordValidation = true) where TResponse : ApiResponse
        {
            // The loop either breaks with a result or rethrows on the final failure, so this
            // default value is never returned.
            TResponse response = default(TResponse);
            var retries = 1;
            while (retries <= WebRequestMaxRetries)
            {
                try
                {
                    response = await PostApiCallCore<TRequest, TResponse>(url, requestBody, checkForPasswordValidation).ConfigureAwait(false);
                    break;
                }
                catch (Exception ex) {
                    // A password prompt is needed, so this exception is rethrown at once, with no
                    // delay or further attempts.
                    if (ex is VerifyPasswordException) {
                        throw;      //This is a special error meaning we should ask for the password, don't retry.
                    }
                    // Example: attempts 1 to 4 fail, and each is followed by a delay; when attempt
                    // 5 fails, the original exception is rethrown with its stack trace intact.
                    if (retries == WebRequestMaxRetries) {
                        throw;      // Give-up - we've tried to contact the server sent number of times and failed.
                    }
                    // If there was an error, sleep a bit before re-attempting the web request.
                    await Task.Delay(UtilConstants.DelayBetweenWebRequestRetries);
                }
                retries++;
            }
            return response;
        }

        private async Task<TResponse> PostApiCallCore<TRequest, TResponse>(string url, TRequest requestBody, bool checkForPasswordValidation) where TResponse : ApiResponse
        {
            // This runs on every attempt and sits outside the try, so a lost connection throws
            // RestHandlerException unwrapped, and the retry loop treats it like any other failure.
            CheckConnection(url);

            try
            {
                using (var httpClient = CreateClient(_webRequestTimeout))
                {
                    var requestUri = new Uri(url);
                    using (var response = await httpClient.PostAsJsonAsync(requestUri, requestBody).ConfigureAwait(false))
                    {
                        // 407 is checked first so a proxy problem gets its own message instead of
                        // the generic status text.
                        if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired) {
                            throw new RestHandlerException("Unable to connect through system proxy or the proxy settings are incorrect.");
                        }

                        if (response.StatusCode == HttpStatusCode.NotFound) {
                            throw new HttpNotFoundException(url);
                        }

                        if (!response.IsSuccessStatusCode) {
                            throw new RestHandlerException($"The connection to {requestUri.Scheme}://{requestUri.Host} returned ({(int)response.StatusCode}) {response.ReasonPhrase}", url, requestBody.ToString());
                        }
                        
                        var contentType = response.Content.Headers.ContentType?.MediaType;
                        if (contentType != UtilConstants.JsonContentType && contentType != UtilConstants.JsonContentTypeUtf8) {
                            throw new RestHandlerException("The connection returned an unexpected content type " + contentType + ".");
                        }
                                                                          
                        // Read response and cast to selected Response object
                        var apiResponse = await response.Content.ReadAsAsync<TResponse>().ConfigureAwait(false);
                        if (!apiResponse.IsSuccess) {
                            throw new RestHandlerException("The server returned the following error message: " + apiResponse.Error, url, requestBody.ToString());
                        }

                        // Checked only after IsSuccess. Passing false for
                        // checkForPasswordValidation returns a verify_password response as a
                        // normal result.
                        if (checkForPasswordValidation && apiResponse.Action == "verify_password") {
                            // Must ask for password to log diagnostic_trace to server.
                            throw new VerifyPasswordException();
                        }

                        return apiResponse;
                    }
                }
            }
            catch (HttpRequestException ex) {
                // A failed DNS lookup is reported the same way as a 404, with the original
                // exception kept as the inner exception.
                if (ex.InnerException is WebException innerWebException && innerWebException.Status == WebExceptionStatus.NameResolutionFailure) {
                    throw new HttpNotFoundException(url, ex);
                }
                    
                throw new RestHandlerException("An error occurred while communicating with the server.", ex);
            }
            catch (TaskCanceledException)
            {
                throw new RestHandlerException("Connection timed out while communicating with the server.");
            }
        }

        /// <summary>
        /// Same attempt loop as PostApiCall, except that every exception, including
        /// HttpNotFoundException, is retried until the fifth failure.
        /// </summary>
        public async Task<NetworkStream> PostDownloadCall<TRequest>(string url, TRequest requestBody)
        {
            NetworkStream networkStream = null;
            var retries = 1;
            while (retries <= WebRequestMaxRetries)
            {
                try
                {
                    networkStream = await PostDownloadCallCore(url, requestBody).ConfigureAwait(false);
                    break;
                }
                catch
                {
                    if (retries == WebRequestMaxRetries) {
                        throw;      // Give-up - we've tried to contact the server sent number of times and failed.
                    }
                    // If there was an error, sleep a bit before re-attempting the web request.
                    await Task.Delay(UtilConstants.DelayBetweenWebRequestRetries);
                }
                retries++;
            }
            return networkStream;
        }

        private async Task<NetworkStream> PostDownloadCallCore<TRequest>(string url, TRequest requestBody)
        {
            // Runs before the try block, so if it throws, no client has been created yet.
            CheckConnection(url);

            HttpClient httpClient = null;
            try
            {
                // The client's Timeout uses the download limit, while cts applies
                // _webRequestTimeout. The header wait ends at whichever expires first and surfaces
                // as TaskCanceledException. The token is not passed to later reads of the stream.
                httpClient = CreateClient(UtilConstants.WebDownloadTimeout);
                using (var cts = new System.Threading.CancellationTokenSource(_webRequestTimeout))
                {
                    var requestUri = new Uri(url);
                    var request = new HttpRequestMessage(HttpMethod.Post, requestUri);
                    request.Content = new ObjectContent<TRequest>(requestBody, new JsonMediaTypeFormatter());

                    // Important: completion option of HttpResponseHeaderRead is critical to allow us to read the responsestream without buffering
                    // the entire stream. This is important both for large files (which would case us to run out of ram) and also is needed
                    // the HttpProgressEventArgs.
                    HttpResponseMessage response;
                    // Only the request is disposed here; the response stays open because its
                    // stream may be handed to the caller.
                    using (request) {
                        response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
                    }

                    CapiTrace.WriteInfo($"Received headers from URL: {url}.");

                    // Each error branch disposes the client before throwing, because no
                    // NetworkStream will take ownership of it.
                    if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired) {
                        httpClient.Dispose();
                        throw new RestHandlerException("Unable to connect through system proxy or the proxy settings are incorrect.");
                    }

                    if (response.StatusCode == HttpStatusCode.NotFound) {
                        httpClient.Dispose();
                        throw new HttpNotFoundException(url);
                    }

                    if (!response.IsSuccessStatusCode) {
                        httpClient.Dispose();
                        throw new RestHandlerException($"The connection to {requestUri.Scheme}://{requestUri.Host} returned ({(int)response.StatusCode}) {response.ReasonPhrase}", url, requestBody.ToString());
                    }
                    
                    var contentType = response.Content.Headers.ContentType?.MediaType;
                    // JSON in a download response is taken to be an error object, so its Error
                    // text is always thrown without checking IsSuccess.
                    if (contentType == UtilConstants.JsonContentType || contentType == UtilConstants.JsonContentTypeUtf8)
                    {
                        // Read response and cast to selected Response object
                        var apiResponse = await response.Content.ReadAsAsync<ApiResponse>().ConfigureAwait(false);
                        httpClient.Dispose();
                        throw new RestHandlerException("The server returned the following error message: " + apiResponse.Error, url, requestBody.ToString());
                    }
                    else if (contentType == UtilConstants.OctetStreamContentType) 
                    {
                        var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                        // Each read of the returned stream is limited to the download timeout in
                        // milliseconds.
                        stream.ReadTimeout = (int)UtilConstants.WebDownloadTimeout.TotalMilliseconds;
                        return new NetworkStream(httpClient, response, stream);
                    }

                    httpClient.Dispose();
                    throw new RestHandlerException("The connection returned an unexpected content type " + contentType + ".");
                }
            }
            catch (HttpRequestException ex) {
                httpClient?.Dispose();
                if (ex.InnerException is WebException innerWebException && innerWebException.Status == WebExceptionStatus.NameResolutionFailure) {
                    throw new HttpNotFoundException(url, ex);
                }

                throw new RestHandlerException("An error occurred while communicating with the server.", ex);
            }
            catch (TaskCanceledException) {
                httpClient?.Dispose();
                throw new RestHandlerException("Connection timed out while communicating with the server.");
            }
            catch {
                httpClient?.Dispose();
                throw;
            }
        }

        private void CheckConnection(string url)
        {
            if (url.Contains("localhost")) {
                return;
            }

            // This is the full check: a ping, then possibly an HTTP request that can wait for up
            // to the configured timeout.
            if (!InternetServices.IsInternetAvailable) {
                throw new RestHandlerException("Connectivity to the internet has been lost while communicating with the server.");
            }
        }

        private HttpMessageHandler CreateHandler()
        {
            // Wraps a handler that follows redirects and uses the system default proxy; the
            // progress wrapper raises events as the body arrives.
            var handler = new ProgressMessageHandler(new HttpClientHandler {
                AllowAutoRedirect = true,
                Proxy = WebRequest.DefaultWebProxy
            });
#pragma warning disable CS0618 // Type or member is obsolete
            // Fires as body data arrives. Except for localhost requests (the sender), as in
            // CheckConnection, it runs the WinINet check, falling back to the full check, on every
            // event, and throws when neither finds a connection.
            handler.HttpReceiveProgress += (sender, args) => {
                if (!((HttpRequestMessage)sender).RequestUri.ToString().Contains("localhost") && !InternetServices.SimpleInternetCheckWithFallback) {
                    throw new RestHandlerException("Connectivity to the internet has been lost while communicating with the server.");
                }
            };
#pragma warning restore CS0618 // Type or member is obsolete
            return handler;
        }

        private HttpClient CreateClient(TimeSpan timeout)
        {
            // Passing true makes disposing the client also dispose the handler chain from
            // CreateHandler.
            var httpClient = new HttpClient(CreateHandler(), true) {
                Timeout = timeout
            };
            // User agent string represents the client product and major version that is making the HTTP request.
			//   For our purposes this is the CAPI/[version]
			//   In addition, the user agent provides the appropriate OS info - for debugging and compat analysis of log files.
			//   Example user-agent for this product & version: CAPI/1.4.8 (Windows NT 6.3; WOW64)

            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd($"CAPI/{_context.AppVersion} (Windows NT {Environment.OSVersion.Version.Major}.{Environment.OSVersion.Version.Minor}{(Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ? "; WOW64" : "")})");
            return httpClient;
        }
    }
}
