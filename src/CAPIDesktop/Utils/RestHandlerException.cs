/*
 * Exception thrown by RestHandler for failed HTTP calls. Constructors that take a URL and body
 * record them, and ToString appends them after the standard exception text. The other constructors
 * leave that section out.
 */
using System;
using System.Runtime.Serialization;

namespace CAPIDesktop.Utils
{
    [Serializable]
    public class RestHandlerException : Exception
    {
        private readonly string requestUrl;
        private readonly string requestBody;
        /// <summary>
        /// Set only by the constructors. The serialization constructor leaves it false, and the URL
        /// and body are never written to SerializationInfo, so a deserialized instance prints
        /// without the request section.
        /// </summary>
        private readonly bool hasRequestInfo;

        public RestHandlerException(string message) : base(message)
        {
            hasRequestInfo = false;
        }

        public RestHandlerException(string message, Exception inner) : base(message, inner)
        {
            hasRequestInfo = false;
        }

        public RestHandlerException(string message, string requestUrl, string requestBody) : base(message)
        {
            this.requestUrl = requestUrl;
            this.requestBody = requestBody;
            hasRequestInfo = true;
        }

        public RestHandlerException(string message, string requestUrl, string requestBody, Exception inner) : base(message, inner)
        {
            this.requestUrl = requestUrl;
            this.requestBody = requestBody;
            hasRequestInfo = true;
        }

        protected RestHandlerException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        public override string ToString()
        {
            if (hasRequestInfo)
            {
                return base.ToString() + Environment.NewLine + Environment.NewLine +
                       "Requested URL: " + requestUrl + Environment.NewLine +
                       "Request body: " + requestBody;
            }

            return base.ToString();
        }
    }
}
