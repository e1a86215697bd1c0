/*
 * Project record with a link, a password and a deleting flag; the parsed URI of the link and its
 * path are derived on first use.
 */
namespace CAPIDesktop.Models.Domain
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class Project
    {
        private Uri _linkUri;

        public string Link { get; set; }

        /// <summary>
        /// Parsed once and cached, so changing Link later does not change LinkUri; a null or
        /// relative Link makes the first access throw.
        /// </summary>
        public Uri LinkUri => _linkUri ?? (_linkUri = new Uri(Link));

        /// <summary>
        /// For a link whose path is /a/b this returns "/a/b", with its leading slash.
        /// </summary>
        public string SubDirectory => LinkUri.AbsolutePath;

        public string Password { get; set; }

        public bool Deleting { get; set; }
    }
}
