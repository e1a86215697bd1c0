/*
 * Normalizes project links and checks a new link against one already added. CreateCleanUri reduces
 * a URL to scheme, authority and directory path. Validate compares two such URIs by authority and
 * path segments, returning a user-facing message, or null when they don't overlap.
 */
using System;
using System.Linq;
using CAPIDesktop.Interfaces;

namespace CAPIDesktop.Utils
{
    public class UrlValidator: IUrlValidator
    {
        public const string AlreadySyncedErrorMessage = "That project link is already synced to this device.";
        public const string BasePathErrorMessageFormat = "You have already added the project link {0}, which includes {1}.";
        public const string MoreSpecificPathErrorMessageFormat = "You have already added the project link {0}. Additional links that would include this project are not allowed.";

        public bool CreateCleanUri(string url, out Uri uri)
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                var path = uri.GetLeftPart(UriPartial.Path).TrimEnd('/');

                if (path.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
                {
                    path = path.Substring(0, path.LastIndexOf('/'));
                }

                var cgiIndex = path.ToLower().IndexOf("cgi-bin");
                if (cgiIndex >= 0)
                {
                    path = path.Substring(0, cgiIndex - 1);
                }

                uri = new Uri(path);
                return true;
            }

            return false;
        }

        public string Validate(Uri newUri, Uri existingUri)
        {
            var newTail = newUri.Authority + newUri.AbsolutePath;
            var existingTail = existingUri.Authority + existingUri.AbsolutePath;

            if (newTail.Equals(existingTail, StringComparison.OrdinalIgnoreCase))
            {
                return AlreadySyncedErrorMessage;
            }
            
            if (newUri.Authority.Equals(existingUri.Authority, StringComparison.OrdinalIgnoreCase))
            {
                var newParts = newUri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                var existingParts = existingUri.AbsolutePath.Split(new[] {'/'}, StringSplitOptions.RemoveEmptyEntries);

                // Walks the longer segment list and stops at the first differing segment. If one
                // list runs out while all earlier segments matched, one link is a prefix of the
                // other. Existing /a with new /a/b runs out existing at i=1 and returns the
                // base-path message; existing /a/b with new /a returns the more-specific message.
                var commonLength = Math.Max(existingParts.Length, newParts.Length);
                for(var i = 0; i < commonLength; ++i)
                {
                    if (existingParts.Length <= i)
                    {
                        return string.Format(BasePathErrorMessageFormat, existingUri.OriginalString, newUri.OriginalString);
                    }

                    if (newParts.Length <= i)
                    {
                        return string.Format(MoreSpecificPathErrorMessageFormat, existingUri.OriginalString);
                    }

                    if (!existingParts[i].Equals(newParts[i], StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }
                }
            }

            return null;
        }
    }
}
