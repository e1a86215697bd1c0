/*
 * Exception that carries the URL that was not found. It passes no message to the base, so Message
 * is the default text for the exception type.
 */
using System;

namespace CAPIDesktop.Utils
{
    [Serializable]
    public class HttpNotFoundException : Exception
    {
        /// <summary>
        /// Gets a URI.
        /// </summary>
        public string Url { get; set; }

        public HttpNotFoundException(string url)
        {
            this.Url = url;
        }

        public HttpNotFoundException(string url, Exception inner) 
            : base(null, inner)
        {
            this.Url = url;
        }
        
        protected HttpNotFoundException(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }
    }
}
