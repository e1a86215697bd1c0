/*
 * Exception that RestHandler throws for an HTTP 404 or a failed DNS lookup; it carries the URL
 * that was requested.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace BRASATEC.Desktop.Wpf.Capi.App.Utils
{
    [Serializable]
    [ExcludeFromCodeCoverage]
    internal class HttpNotFoundException : Exception
    {
        public string Url { get; set; }

        public HttpNotFoundException(string url)
        {
            Url = url;
        }

        /// <summary>
        /// Passes a null message so the base Exception supplies its default text while the inner
        /// exception is kept.
        /// </summary>
        public HttpNotFoundException(string url, Exception inner)
            : base(null, inner)
        {
            Url = url;
        }

        protected HttpNotFoundException(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
        {
        }
    }
}
