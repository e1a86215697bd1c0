// Stands in for Microsoft.Owin.IOwinRequest: the incoming request.
using System;
using System.IO;

namespace Microsoft.Owin
{
    public interface IOwinRequest
    {
        string Method { get; }

        /// <summary>
        /// The unescaped path, starting with "/".
        /// </summary>
        PathString Path { get; }

        /// <summary>
        /// The full request URI, query included.
        /// </summary>
        Uri Uri { get; }

        IHeaderDictionary Headers { get; }

        Stream Body { get; }
    }
}
