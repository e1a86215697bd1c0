/*
 * Keeps a download's response stream together with the HttpResponseMessage and HttpClient that
 * produced it. The caller keeps all three alive while reading and disposes them together.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;

namespace BRASATEC.Desktop.Wpf.Capi.App.Utils
{
    [ExcludeFromCodeCoverage]
    internal class NetworkStream : System.IDisposable
    {
        private readonly HttpClient _httpClient;
        private readonly HttpResponseMessage _response;
        public Stream Stream { get; }

        public NetworkStream(HttpClient httpClient, HttpResponseMessage response, Stream stream)
        {
            _httpClient = httpClient;
            _response = response;
            Stream = stream;
        }

        /// <summary>
        /// Disposes from the innermost object outward (stream, then response, then client) and
        /// skips any that are null.
        /// </summary>
        public void Dispose()
        {
            Stream?.Dispose();
            _response?.Dispose();
            _httpClient?.Dispose();
        }
    }
}
