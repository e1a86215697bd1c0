/*
 * Bundles a response body stream with the HttpClient and HttpResponseMessage that produced it. A
 * caller reading a streamed download can then release all three with one Dispose call.
 */
using System;
using System.IO;
using System.Net.Http;

namespace CAPIDesktop.Utils
{
    public class NetworkStream: IDisposable
    {
        private readonly HttpClient httpClient;
        private readonly HttpResponseMessage response;

        public Stream Stream { get; }

        public NetworkStream(HttpClient httpClient, HttpResponseMessage response, Stream stream)
        {
            this.httpClient = httpClient;
            this.response = response;
            this.Stream = stream;
        }

        public void Dispose()
        {
            Stream?.Dispose();
            response?.Dispose();
            httpClient?.Dispose();
        }
    }
}
