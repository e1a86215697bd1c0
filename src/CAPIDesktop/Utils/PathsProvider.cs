/*
 * Builds the application's directory layout once, at construction. The home directory is chosen by
 * the "IsPortable" app setting, and the cache, database, files and log directories sit beneath it.
 * The web UI and perl directories sit beside the executable. These are only combined path strings,
 * and nothing here creates the folders.
 */
using System;
using System.IO;
using System.Configuration;
using CAPIDesktop.Interfaces;

namespace CAPIDesktop.Utils
{
    public class PathsProvider: IProvidePaths
    {
        public PathsProvider()
        {
            // TryParse returns false for a missing or unparsable setting, so only an explicit true
            // value (any letter case) selects portable mode under the application's own folder.
            // Every other value selects the per-user roaming application data folder.
            if (bool.TryParse(ConfigurationManager.AppSettings["IsPortable"], out var isPortable) && isPortable)
            {
                HomeDirectory = Path.Combine(AppContext.BaseDirectory, "AppData");
            }
            else
            {
                HomeDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Example Vendor, Inc", "CAPI");
            }

            AppUiDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "www");
            PerlDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "perl");

            DatabaseDirectory = GetDatabaseDirectory(HomeDirectory);
            CacheDirectory = Path.Combine(HomeDirectory, "cache");
            FilesDirectory = GetFilesDirectory(HomeDirectory);
            LogDirectory = Path.Combine(HomeDirectory, "logs");
        }

        public string FilesDirectory { get; }
        public string CacheDirectory { get; }
        public string DatabaseDirectory { get; }
        public string PerlDirectory { get; }
        public string AppUiDirectory { get; }
        public string HomeDirectory { get; }
        public string LogDirectory { get; }

        public string GetFilesDirectory(string homeDirectory)
        {
            return Path.Combine(homeDirectory, "files");
        }

        public string GetDatabaseDirectory(string homeDirectory)
        {
            return Path.Combine(homeDirectory, "database");
        }
    }
}
