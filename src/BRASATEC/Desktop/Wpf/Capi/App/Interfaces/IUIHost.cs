/*
 * Host of the WebView2 control; it runs functions through WebViewInvoke, launches a study and
 * closes the application.
 */
using BRASATEC.Desktop.Wpf.Capi.App.Models.Domain;
using System;
using Microsoft.Web.WebView2.Wpf;

namespace BRASATEC.Desktop.Wpf.Capi.App.Interfaces
{
    interface IUIHost
    {
        WebView2 WebView { get; }

        T WebViewInvoke<T>(Func<T> func);
        void LaunchStudy(Study study);
        void CloseApplication();
    }
}
