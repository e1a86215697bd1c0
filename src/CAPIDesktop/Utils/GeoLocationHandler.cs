/*
 * Grants every geolocation permission request from the browser without asking the user, as long as
 * the callback has not already been disposed.
 */
using CefSharp;

namespace CAPIDesktop.Utils
{
    public class GeoLocationHandler : IGeolocationHandler
    {
        public bool OnRequestGeolocationPermission(IWebBrowser browserControl, IBrowser browser,
            string requestingUrl, int requestId, IGeolocationCallback callback)
        {
            if (callback.IsDisposed)
            {
                return false;
            }
            else
            {
                // The callback is disposed right after the request is granted; returning true
                // tells CefSharp the request was handled here.
                using (callback)
                {
                    callback.Continue(true);
                }
                return true;
            }
        }

        public void OnCancelGeolocationPermission(IWebBrowser browserControl, IBrowser browser,
            int requestId)
        {
        }
    }
}
