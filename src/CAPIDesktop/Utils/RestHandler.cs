/*
 * Sends HTTP POST requests and maps proxy-auth and 404 responses, other non-success status codes,
 * unexpected content types, transport errors and timeouts to exceptions. It returns either a
 * parsed JSON ApiResponse or a raw download stream. PostApiCall and PostDownloadCall retry their
 * core method up to MaxWebRequestAttempts times, with a fixed pause between attempts. Each core
 * attempt first checks network connectivity, then builds a fresh HttpClient through CreateClient,
 * whose handler re-checks connectivity while the body arrives. PostLocalApiCall makes a single
 * attempt without the up-front connectivity check.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Handlers;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using CAPIDesktop.Extensions;
using CAPIDesktop.Interfaces;
using CAPIDesktop.Models.Json;

namespace CAPIDesktop.Utils
{
    public class RestHandler: IRestHandler
    {
        /// <summary>
        /// Per-request limit taken from the context's SyncTimeoutMinutes. It is the HttpClient
        /// timeout for JSON calls, and the cancellation limit for waiting on a download's response
        /// headers.
        /// </summary>
        private readonly TimeSpan _webRequestTimeout;
        private readonly IContext _context;

        public RestHandler(IContext context)
        {
            _context = context;
            _webRequestTimeout = TimeSpan.FromMinutes(context.Settings.SyncTimeoutMinutes);
        }

        /// <summary>
        /// Posts form-encoded key/value pairs and expects a JSON ApiResponse. Unlike PostApiCall it
        /// makes one attempt and does no verify_password check, and its messages name the device's
        /// admin module.
        /// </summary>
        public async Task<TResponse> PostLocalApiCall<TResponse>(string url, IDictionary<string, string> postBody)
            where TResponse : ApiResponse
        {
            try
            {
                using (var httpClient = CreateClient(_webRequestTimeout))
                {
                    using (var response = await httpClient.PostAsync(url, new FormUrlEncodedContent(postBody)).ConfigureAwait(false))
                    {
                        // Must come before the IsSuccessStatusCode check, because 404 is also a
                        // non-success code. In the other order it would surface as a plain
                        // RestHandlerException instead of HttpNotFoundException.
                        if (response.StatusCode == HttpStatusCode.NotFound)
                        {
                            throw new HttpNotFoundException(url);
                        }
                        if (!response.IsSuccessStatusCode)
                        {
                            throw new RestHandlerException($"The device's admin module could not be reached with response: ({(int)response.StatusCode}) {response.ReasonPhrase}", url, postBody.Join());
                        }

                        // A response with no Content-Type header has no media type, which is an
                        // unexpected content type.
                        var responseMediaType = response.Content.Headers.ContentType?.MediaType;
                        if (responseMediaType != UtilConstants.JsonContentType && responseMediaType != UtilConstants.JsonContentTypeUtf8)
                        {
                            throw new RestHandlerException($"The device's admin module returned an unexpected content type {responseMediaType}.");
                        }

                        // The deserialized result's IsSuccess flag, not the HTTP status, decides
                        // whether the server-reported Error becomes an exception.
                        var result = await response.Content.ReadAsAsync<TResponse>().ConfigureAwait(false);
                        if (!result.IsSuccess)
                        {
                            throw new RestHandlerException($"The device's admin module returned the following error message: {result.Error}", url, postBody.Join());
                        }

                        return result;
                    }
                }
            }
            catch (HttpRequestException wex)
            {
                throw new RestHandlerException("An error occurred while communicating with the device's admin module.", wex);
            }
            catch (TaskCanceledException)
            {
                // No cancellation token is passed here, so a TaskCanceledException comes from
                // HttpClient's Timeout elapsing and is reported as a timeout.
                throw new RestHandlerException("Connection timed out while communicating with the device's admin module.");
            }
        }

        /// <summary>
        /// A post call to a web-URL
        /// </summary>
        /// <typeparam name="TRequest">Type of the request body</typeparam>
        /// <typeparam name="TResponse">Type of the expected server response</typeparam>
        /// <param name="url">URL</param>
        /// <param name="requestBody">request body</param>
        public async Task<TResponse> PostApiCall<TRequest, TResponse>(string url, TRequest requestBody, bool checkForPasswordValidation = true) where TResponse : ApiResponse
        {
            // Makes up to MaxWebRequestAttempts (5) attempts with DelayBetweenWebRequestRetries
            // (500 ms) between them. Each pass either breaks after a successful assignment or
            // rethrows on the last attempt, so the initial default value is never returned. A
            // server that keeps failing is tried 5 times with 4 pauses, 2 seconds in all, plus
            // each attempt's own timeout.
            var response = default(TResponse);
            for (var i = 1; i <= UtilConstants.MaxWebRequestAttempts; ++i)
            {
                try
                {
                    response = await PostApiCallCore<TRequest, TResponse>(
                        url,
                        requestBody,
                        checkForPasswordValidation).ConfigureAwait(false);
                    break;
                }
                catch (Exception ex)
                {
                    // A verify_password answer propagates at once and consumes no further
                    // attempts.
                    if (ex is VerifyPasswordException) //Don't want the retry logic to kick in
                    {
                        throw;
                    }

                    // On the last attempt the exception is rethrown with its stack intact, so
                    // callers see the final attempt's failure and not the earlier ones.
                    if (i == UtilConstants.MaxWebRequestAttempts)
                    {
                        throw;
                    }

                    await Task.Delay(UtilConstants.DelayBetweenWebRequestRetries);
                }
            }

            return response;
        }

        /// <summary>
        /// One attempt: the connectivity check runs first and throws before any request if the
        /// network is down. Then requestBody is sent as JSON and the checks run in this order: 407,
        /// 404, other non-success codes, content type, IsSuccess, verify_password. Each check
        /// throws, so the first that fails decides the exception.
        /// </summary>
        private async Task<TResponse> PostApiCallCore<TRequest, TResponse>(string url, TRequest requestBody, bool checkForPasswordValidation) where TResponse : ApiResponse
        {
            CheckConnection(url);

            try
            {
                using (var httpClient = CreateClient(_webRequestTimeout))
                {
                    var uri = new Uri(url);
                    // The client and response are disposed as these using blocks exit, which
                    // happens only after ReadAsAsync has fully read the body into the result.
                    using (var response = await httpClient.PostAsJsonAsync(uri, requestBody).ConfigureAwait(false))
                    {
                        if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                        {
                            throw new RestHandlerException("Unable to connect through system proxy or the proxy settings are incorrect.");
                        }

                        if (response.StatusCode == HttpStatusCode.NotFound)
                        {
                            throw new HttpNotFoundException(url);
                        }

                        if (!response.IsSuccessStatusCode)
                        {
                            // requestBody.ToString() is only the type name unless the request type
                            // overrides it. This text appears in RestHandlerException.ToString
                            // under "Request body".
                            throw new RestHandlerException($"The connection to {uri.Scheme}://{uri.Host} returned ({(int)response.StatusCode}) {response.ReasonPhrase}", url, requestBody.ToString());
                        }

                        var responseMediaType = response.Content.Headers.ContentType?.MediaType;
                        if (responseMediaType != UtilConstants.JsonContentType && responseMediaType != UtilConstants.JsonContentTypeUtf8)
                        {
                            throw new RestHandlerException($"The connection returned an unexpected content type {responseMediaType}.");
                        }

                        var result = await response.Content.ReadAsAsync<TResponse>().ConfigureAwait(false);
                        if (!result.IsSuccess)
                        {
                            throw new RestHandlerException($"The server returned the following error message: {result.Error}", url, requestBody.ToString());
                        }

                        // Runs only after IsSuccess passes, so a successful response whose Action
                        // is "verify_password" becomes a VerifyPasswordException. With
                        // checkForPasswordValidation false, such a result is returned as-is for
                        // the caller to inspect.
                        if (checkForPasswordValidation && result.Action == "verify_password")
                        {
                            throw new VerifyPasswordException();
                        }

                        return result;
                    }
                }
            }
            catch (HttpRequestException wex)
            {
                // A DNS failure arrives as an HttpRequestException wrapping a WebException with
                // NameResolutionFailure. It is reported as HttpNotFoundException, the same type as
                // a 404, keeping the original as inner exception; other transport errors become a
                // RestHandlerException.
                if (wex.InnerException is WebException webEx &&
                    webEx.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    throw new HttpNotFoundException(url, wex);
                }

                throw new RestHandlerException("An error occurred while communicating with the server.", wex);
            }
            catch (TaskCanceledException)
            {
                throw new RestHandlerException("Connection timed out while communicating with the server.");
            }
        }

        /// <summary>
        /// A post call to a web-URL, streaming the data to the caller when it is available.
        /// </summary>
        /// <typeparam name="TRequest">Type of the request body</typeparam>
        /// <param name="url">URL</param>
        /// <param name="requestBody">request body</param>
        public async Task<NetworkStream> PostDownloadCall<TRequest>(string url, TRequest requestBody)
        {
            // Same retry scheme as PostApiCall, but the bare catch retries every exception type,
            // including HttpNotFoundException, so nothing ends the retries early. The caller owns
            // the returned NetworkStream and must dispose it.
            NetworkStream networkStream = null;
            for (int i = 1; i <= UtilConstants.MaxWebRequestAttempts; ++i)
            {
                try
                {
                    networkStream = await this.PostDownloadCallCore(url, requestBody).ConfigureAwait(false);
                    break;
                }
                catch 
                {
                    if (i == UtilConstants.MaxWebRequestAttempts)
                    {
                        throw;
                    }

                    await Task.Delay(UtilConstants.DelayBetweenWebRequestRetries);
                }
            }

            return networkStream;
        }

        /// <summary>
        /// Sends with HttpCompletionOption.ResponseHeadersRead, so SendAsync completes once the
        /// headers arrive and the body is still unread. That unread body is what NetworkStream
        /// later exposes.
        /// </summary>
        private async Task<NetworkStream> PostDownloadCallCore<TRequest>(string url, TRequest requestBody)
        {
            CheckConnection(url);

            HttpClient httpClient = null;
            HttpResponseMessage response = null;
            // disposeHere means "dispose the client and the response here". It stays false only on the
            // path that hands them to NetworkStream.
            var disposeHere = false;
            try
            {
                var uri = new Uri(url);
                // The client is built with the long WebDownloadTimeout, while the token source
                // below cancels SendAsync after the shorter _webRequestTimeout. Waiting for the
                // headers is therefore held to the sync setting; with a 10-minute setting, headers
                // must arrive within 10 minutes.
                httpClient = CreateClient(UtilConstants.WebDownloadTimeout);
                using (var tokenSource = new CancellationTokenSource(_webRequestTimeout))
                using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, uri))
                {
                    requestMessage.Content = new ObjectContent<TRequest>(requestBody, new JsonMediaTypeFormatter());
                    response = await httpClient.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead, tokenSource.Token);
                }

                CapiTrace.WriteInfo($"Received headers from URL: {url}.");

                if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                {
                    disposeHere = true;
                    throw new RestHandlerException("Unable to connect through system proxy or the proxy settings are incorrect.");
                }

                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    disposeHere = true;
                    throw new HttpNotFoundException(url);
                }

                if (!response.IsSuccessStatusCode)
                {
                    disposeHere = true;
                    throw new RestHandlerException($"The connection to {uri.Scheme}://{uri.Host} returned ({(int)response.StatusCode}) {response.ReasonPhrase}", url, requestBody.ToString());
                }

                var responseMediaType = response.Content.Headers.ContentType?.MediaType;
                // On a download endpoint a JSON body is treated as an error report. It is read as
                // a plain ApiResponse and its Error becomes the message, without checking
                // IsSuccess.
                if (responseMediaType == UtilConstants.JsonContentType || responseMediaType == UtilConstants.JsonContentTypeUtf8)
                {
                    disposeHere = true;
                    var failedResult = await response.Content.ReadAsAsync<ApiResponse>().ConfigureAwait(false);
                    throw new RestHandlerException($"The server returned the following error message: {failedResult.Error}", url, requestBody.ToString());
                }

                // Only application/octet-stream counts as a download. Any other type, including a
                // missing Content-Type (null media type), falls through to the unexpected-type
                // exception below.
                if (responseMediaType == UtilConstants.OctetStreamContentType)
                {
                    var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                    // ReadTimeout bounds each single read, not the whole transfer; one hour gives
                    // 3,600,000 ms. Setting it on a stream that cannot time out throws
                    // InvalidOperationException, hence the CanTimeout guard.
                    if (stream.CanTimeout)
                        stream.ReadTimeout = (int)UtilConstants.WebDownloadTimeout.TotalMilliseconds;  
                    // Returning from inside the try leaves disposeHere false, so the finally block
                    // skips disposal and NetworkStream becomes the owner of client, response and
                    // stream.
                    return new NetworkStream(httpClient, response, stream);
                }

                disposeHere = true;

                throw new RestHandlerException($"The connection returned an unexpected content type {responseMediaType}.");
            }
            catch (HttpRequestException wex)
            {
                disposeHere = true;
                if (wex.InnerException is WebException webEx &&
                    webEx.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    throw new HttpNotFoundException(url, wex);
                }

                throw new RestHandlerException("An error occurred while communicating with the server.", wex);
            }
            catch (TaskCanceledException)
            {
                disposeHere = true;
                throw new RestHandlerException("Connection timed out while communicating with the server.");
            }
            catch
            {
                // The checks above already set disposeHere before throwing. This clause also
                // covers exceptions that did not, such as new Uri rejecting the URL or
                // ReadAsStreamAsync failing, and rethrows them unchanged.
                disposeHere = true;
                throw;
            }
            finally
            {
                if (disposeHere)
                {
                    // The null-conditional calls cover failures that happen before the client or
                    // response exists, e.g. a malformed URL leaves both null.
                    response?.Dispose();
                    httpClient?.Dispose();
                }
            }
        }

        /// <summary>
        /// A URL containing "localhost" anywhere, in the host, path or query, skips the check.
        /// Otherwise the != true comparison throws for any result of CanConnectToNetwork other than
        /// true.
        /// </summary>
        private void CheckConnection(string url)
        {
            if (url.Contains("localhost"))
            {
                return;
            }

            if (_context.CanConnectToNetwork() != true)
            {
                throw new RestHandlerException("Connectivity to the internet has been lost while communicating with the server.");
            }
        }

        private HttpMessageHandler CreateHandler()
        {
            // Redirects are followed, and WebRequest.DefaultWebProxy supplies the system proxy,
            // which is where a 407 answer checked by the callers would come from.
            var clientHandler = new ProgressMessageHandler(new HttpClientHandler
            {
                AllowAutoRedirect = true,
                Proxy = WebRequest.DefaultWebProxy
            });

            // Checks connectivity on every progress event while the body is received, as
            // CheckConnection does for the request's URL (the sender); throwing here aborts the
            // transfer.
            clientHandler.HttpReceiveProgress += (sender, args) =>
            {
                CheckConnection(((HttpRequestMessage)sender).RequestUri.ToString());
            };

            return clientHandler;
        }

        private HttpClient CreateClient(TimeSpan timeout)
        {
            // Passing true makes disposing the client also dispose the handler chain built by
            // CreateHandler, so a single Dispose on the client releases both.
            var httpClient = new HttpClient(CreateHandler(), true)
            {
                Timeout = timeout
            };

            // The WOW64 token appears only for a 32-bit process on a 64-bit OS. For example, OS
            // version 6.1 in that case gives "CAPI/{AppVersion} (Windows NT 6.1; WOW64)".
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(
                $"CAPI/{_context.AppVersion} (Windows NT {Environment.OSVersion.Version.Major}.{Environment.OSVersion.Version.Minor}{(Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ? "; WOW64" : "")})");
            return httpClient;
        }
    }
}
