/*
 * Works out the app's directory layout once, in the constructor. When the IsPortable setting is
 * true, the home directory is an AppData folder next to the program. Otherwise it is a vendor
 * subfolder of the user's roaming ApplicationData. The database, cache, files and logs folders sit
 * under home, while the www and perl folders sit beside the executable. Only paths are built here;
 * no directories are created.
 */
using System;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using BRASATEC.Desktop.Wpf.Capi.App.Interfaces;

namespace BRASATEC.Desktop.Wpf.Capi.App.Utils
{
    [ExcludeFromCodeCoverage]
    internal class PathsProvider : IProvidePaths
    {
        public PathsProvider()
        {
            // Only a value that bool.TryParse reads as true (case-insensitive "true") selects
            // portable mode; a missing or invalid value selects the installed layout.
            if (bool.TryParse(ConfigurationManager.AppSettings["IsPortable"], out var isPortable) && isPortable)
            {
                HomeDirectory = Path.Combine(AppContext.BaseDirectory, "AppData");
            }
            else
            {
                HomeDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Northwind Survey Labs, Ltd", "CAPI");
            }

            // These two come from the program's base directory and do not depend on portable mode.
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

        /// <summary>
        /// These helpers work for any home path, for example GetFilesDirectory(@"D:\x") returns
        /// D:\x\files; the constructor uses them with HomeDirectory.
        /// </summary>
        public string GetFilesDirectory(string homeDirectory) => Path.Combine(homeDirectory, "files");

        public string GetDatabaseDirectory(string homeDirectory) => Path.Combine(homeDirectory, "database");
    }
}
