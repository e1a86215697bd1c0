// Stands in for Microsoft.Owin.IOwinContext: one request and its response.
namespace Microsoft.Owin
{
    public interface IOwinContext
    {
        IOwinRequest Request { get; }

        IOwinResponse Response { get; }
    }
}
