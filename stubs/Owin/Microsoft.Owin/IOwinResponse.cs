// Stands in for Microsoft.Owin.IOwinResponse: the outgoing response, sent once the pipeline returns.
using System.Threading.Tasks;

namespace Microsoft.Owin
{
    public interface IOwinResponse
    {
        int StatusCode { get; set; }

        IHeaderDictionary Headers { get; }

        /// <summary>
        /// Appends the text to the body as UTF-8.
        /// </summary>
        Task WriteAsync(string text);
    }
}
