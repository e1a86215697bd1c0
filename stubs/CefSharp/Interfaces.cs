// Stand-in for CefSharp (the Chromium browser is a renderer, not rebuilt here): the browser,
// frame and handler interfaces with only the members the app implements or calls.
using System;

namespace CefSharp
{
    /// <summary>
    /// Empty in this stub, unlike CefSharp, whose IWebBrowser declares many members.
    /// </summary>
    public interface IWebBrowser
    {
    }

    public interface IBrowser
    {
    }

    public interface IFrame
    {
        void ExecuteJavaScriptAsync(string code, string scriptUrl, int startLine);
    }

    public interface IDomNode
    {
    }

    public interface IContextMenuParams
    {
    }

    public interface IMenuModel
    {
        void Clear();
    }

    public interface IRunContextMenuCallback
    {
    }

    public interface IGeolocationCallback : IDisposable
    {
        bool IsDisposed { get; }

        void Continue(bool allow);
    }

    /// <summary>
    /// No values here, unlike CefSharp, which defines commands such as Back and Copy.
    /// </summary>
    public enum CefMenuCommand
    {
    }

    public enum CefEventFlags
    {
    }

    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame,
            IContextMenuParams parameters, IMenuModel model);

        bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame,
            IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags);

        void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame);

        bool RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame,
            IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback);
    }

    public interface IGeolocationHandler
    {
        bool OnRequestGeolocationPermission(IWebBrowser browserControl, IBrowser browser,
            string requestingUrl, int requestId, IGeolocationCallback callback);

        void OnCancelGeolocationPermission(IWebBrowser browserControl, IBrowser browser,
            int requestId);
    }

    public interface IRenderProcessMessageHandler
    {
        void OnContextCreated(IWebBrowser browserControl, IBrowser browser, IFrame frame);

        void OnContextReleased(IWebBrowser browserControl, IBrowser browser, IFrame frame);

        void OnFocusedNodeChanged(IWebBrowser browserControl, IBrowser browser, IFrame frame,
            IDomNode node);
    }
}
