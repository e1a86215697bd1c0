/*
 * Defines an exception for failed REST calls that can carry the request URL and body. The two
 * constructors that take them set a flag. ToString puts both in front of the standard exception
 * text only when that flag is set.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace BRASATEC.Desktop.Wpf.Capi.App.Utils
{
    [ExcludeFromCodeCoverage]
    class RestHandlerException : Exception
    {
        private readonly string _requestUrl;
        private readonly string _requestBody;
        private readonly bool _hasRequestInfo;

        public RestHandlerException(string message) : base(message)
        {
            _hasRequestInfo = false;
        }

        public RestHandlerException(string message, Exception inner) : base(message, inner)
        {
            _hasRequestInfo = false;
        }

        public RestHandlerException(string message, string requestUrl, string requestBody) : base(message)
        {
            _requestUrl = requestUrl;
            _requestBody = requestBody;
            _hasRequestInfo = true;
        }

        public RestHandlerException(string message, string requestUrl, string requestBody, Exception inner) : base(message, inner)
        {
            _requestUrl = requestUrl;
            _requestBody = requestBody;
            _hasRequestInfo = true;
        }

        public override string ToString()
        {
            // The flag alone decides this. If null is passed for the URL or body, the labelled
            // line still appears but with nothing after the label.
            if (_hasRequestInfo)
            {
                return $"Requested URL: {_requestUrl}\nRequest body: {_requestBody}\n\n{base.ToString()}";
            }

            return base.ToString();
        }
    }
}
