/*
 * Normalizes project links and checks a new link against one already added. CreateCleanUri cuts an
 * absolute URL down to scheme, host and path, dropping a trailing .html page and everything from
 * cgi-bin onward. Validate compares two links by authority and path segments. It returns an error
 * message, or null when the new link neither repeats the existing one nor contains it or sits
 * under it.
 */
using BRASATEC.Desktop.Wpf.Capi.App.Interfaces;
using System;

namespace BRASATEC.Desktop.Wpf.Capi.App.Utils
{
    class UrlValidator : IUrlValidator
    {
        public const string AlreadySyncedErrorMessage = @"That project link is already synced to this device.";
        public const string BasePathErrorMessageFormat = @"You have already added the project link {0}, which includes {1}.";
        public const string MoreSpecificPathErrorMessageFormat = @"You have already added the project link {0}. Additional links that would include this project are not allowed.";

        public bool CreateCleanUri(string url, out Uri uri)
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                string partialUrl = uri.GetLeftPart(UriPartial.Path).TrimEnd('/');

                if (partialUrl.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
                {
                    partialUrl = partialUrl.Substring(0, partialUrl.LastIndexOf('/'));
                }

                int pos = partialUrl.ToLower().IndexOf("cgi-bin");
                if (pos >= 0)
                {
                    partialUrl = partialUrl.Substring(0, pos - 1);
                }

                uri = new Uri(partialUrl);

                return true;
            }

            return false;
        }

        public string Validate(Uri newUri, Uri existingUri)
        {
            // Authority plus path ignores the scheme and query, so the http and https forms of one
            // link count as already synced.
            var newApplicationUrl = newUri.Authority + newUri.AbsolutePath;
            var existingApplicationUrl = existingUri.Authority + existingUri.AbsolutePath;

            if (newApplicationUrl.Equals(existingApplicationUrl, StringComparison.OrdinalIgnoreCase))
            {
                return AlreadySyncedErrorMessage;
            }

            if (newUri.Authority.Equals(existingUri.Authority, StringComparison.OrdinalIgnoreCase))
            {
                var newUriSegments = newUri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                var existingUriSegments = existingUri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

                int pathLength = Math.Max(existingUriSegments.Length, newUriSegments.Length);
                for (int i = 0; i < pathLength; i++)
                {
                    // All earlier segments matched and the existing path has run out, so it is a
                    // prefix of the new one. For example, existing /a and new /a/b give the
                    // base-path message.
                    if (i >= existingUriSegments.Length)
                    {
                        return string.Format(BasePathErrorMessageFormat, existingUri.OriginalString, newUri.OriginalString);
                    }
                    // This is the reverse case: a new /a against an existing /a/b would contain
                    // the existing project.
                    if (i >= newUriSegments.Length)
                    {
                        return string.Format(MoreSpecificPathErrorMessageFormat, existingUri.OriginalString);
                    }
                    // At the first segment that differs, the paths diverge and no conflict is
                    // reported.
                    if (!existingUriSegments[i].Equals(newUriSegments[i], StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }
                }
            }

            return null;
        }
    }
}
