// Stands in for Microsoft.Owin.StaticFiles.FileServerOptions: what UseFileServer serves.
using Microsoft.Owin.FileSystems;

namespace Microsoft.Owin.StaticFiles
{
    public class FileServerOptions
    {
        /// <summary>
        /// Serves index.html for a directory path.
        /// </summary>
        public bool EnableDefaultFiles { get; set; }

        /// <summary>
        /// Kept for the callers, which set it to false; directory listings are never served.
        /// </summary>
        public bool EnableDirectoryBrowsing { get; set; }

        public PhysicalFileSystem FileSystem { get; set; }
    }
}
