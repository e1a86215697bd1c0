/*
 * Turns a URL string into a Uri and reports success, and checks a new Uri against an existing one.
 */
using System;

namespace BRASATEC.Desktop.Wpf.Capi.App.Interfaces
{
    interface IUrlValidator
    {
        bool CreateCleanUri(string url, out Uri uri);
        string Validate(Uri newUri, Uri existingUri);
    }
}
