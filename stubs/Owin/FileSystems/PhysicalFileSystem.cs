// Stands in for Microsoft.Owin.FileSystems.PhysicalFileSystem: a folder whose files are served.
using System;
using System.IO;

namespace Microsoft.Owin.FileSystems
{
    public class PhysicalFileSystem
    {
        private static readonly StringComparison PathComparison =
            Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        private readonly string _root;

        public PhysicalFileSystem(string root)
        {
            _root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Maps a request path to an existing file under the root (index.html for a directory when
        /// useDefaultFile); false when there is none or the path leaves the root.
        /// </summary>
        internal bool TryMapFile(string requestPath, bool useDefaultFile, out string filePath)
        {
            filePath = null;
            var relativePath = (requestPath ?? string.Empty).TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
            string fullPath;
            try
            {
                fullPath = Path.GetFullPath(Path.Combine(_root, relativePath));
            }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException)
            {
                return false;
            }

            if (!(fullPath + Path.DirectorySeparatorChar).StartsWith(_root, PathComparison))
            {
                return false;
            }

            if (Directory.Exists(fullPath))
            {
                if (!useDefaultFile)
                {
                    return false;
                }

                fullPath = Path.Combine(fullPath, "index.html");
            }

            if (!File.Exists(fullPath))
            {
                return false;
            }

            filePath = fullPath;
            return true;
        }
    }
}
