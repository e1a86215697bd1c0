// Stands in for Microsoft.Owin.OwinContext / OwinRequest / OwinResponse / HeaderDictionary: the
// request and response of one HttpListener exchange.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.Owin
{
    internal sealed class OwinContext : IOwinContext
    {
        public OwinContext(HttpListenerRequest request)
        {
            Request = new OwinRequest(request);
            Response = new OwinResponse();
        }

        public IOwinRequest Request { get; }

        public IOwinResponse Response { get; }
    }

    internal sealed class OwinRequest : IOwinRequest
    {
        public OwinRequest(HttpListenerRequest request)
        {
            Method = request.HttpMethod;
            Uri = request.Url;
            Path = new PathString(Uri.UnescapeDataString(request.Url.AbsolutePath));
            Body = request.InputStream;
            var headers = new HeaderDictionary();
            foreach (string name in request.Headers.AllKeys)
            {
                // The raw value, so that commas inside a value (User-Agent) are not split.
                headers.Set(name, new[] { request.Headers[name] });
            }

            Headers = headers;
        }

        public string Method { get; }

        public PathString Path { get; }

        public Uri Uri { get; }

        public IHeaderDictionary Headers { get; }

        public Stream Body { get; }
    }

    internal sealed class OwinResponse : IOwinResponse
    {
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        private MemoryStream _body = new MemoryStream();
        private HeaderDictionary _headers = new HeaderDictionary();
        private string _filePath;

        public int StatusCode { get; set; } = 200;

        public IHeaderDictionary Headers => _headers;

        /// <summary>
        /// Text is buffered until SendAsync, unlike Microsoft.Owin, where WriteAsync writes
        /// straight to the response body stream.
        /// </summary>
        public Task WriteAsync(string text)
        {
            var bytes = Utf8.GetBytes(text);
            return _body.WriteAsync(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Makes the body the content of the file (read when the response is sent).
        /// </summary>
        internal void SendFile(string path)
        {
            _filePath = path;
        }

        /// <summary>
        /// Drops what the pipeline set and answers the status alone.
        /// </summary>
        internal void Reset(int statusCode)
        {
            StatusCode = statusCode;
            _body = new MemoryStream();
            _headers = new HeaderDictionary();
            _filePath = null;
        }

        /// <summary>
        /// Copies the status, headers and body to the listener response and closes it. The body
        /// length comes from the bytes, and HEAD answers get no body.
        /// </summary>
        internal async Task SendAsync(HttpListenerResponse response, bool isHead)
        {
            response.StatusCode = StatusCode;
            foreach (var header in _headers)
            {
                var value = string.Join(",", header.Value);
                if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    response.ContentType = value;
                }
                else if (!IsSetByListener(header.Key))
                {
                    response.AddHeader(header.Key, value);
                }
            }

            if (_filePath != null)
            {
                using (var file = File.OpenRead(_filePath))
                {
                    response.ContentLength64 = file.Length;
                    if (!isHead)
                    {
                        await file.CopyToAsync(response.OutputStream).ConfigureAwait(false);
                    }
                }
            }
            else
            {
                response.ContentLength64 = _body.Length;
                if (!isHead)
                {
                    await response.OutputStream.WriteAsync(_body.GetBuffer(), 0, (int)_body.Length).ConfigureAwait(false);
                }
            }

            response.Close();
        }

        private static bool IsSetByListener(string name)
        {
            return string.Equals(name, "Content-Length", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Transfer-Encoding", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Connection", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Keep-Alive", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Only an indexer and enumeration here; the Microsoft.Owin class also implements IDictionary,
    /// with Append, GetValues and Remove.
    /// </summary>
    internal sealed class HeaderDictionary : IHeaderDictionary
    {
        private readonly Dictionary<string, string[]> _values = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        public string this[string key]
        {
            get
            {
                return _values.TryGetValue(key, out var values) ? string.Join(",", values) : null;
            }
            set
            {
                _values[key] = new[] { value };
            }
        }

        internal void Set(string key, string[] values)
        {
            _values[key] = values;
        }

        public IEnumerator<KeyValuePair<string, string[]>> GetEnumerator()
        {
            return _values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
