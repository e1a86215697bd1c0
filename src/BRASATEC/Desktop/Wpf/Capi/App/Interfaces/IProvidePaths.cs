/*
 * Directories the app works in. The CGI middleware builds its projects path and its Perl library
 * and executable paths from these.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Interfaces
{
    interface IProvidePaths
    {
        string FilesDirectory { get; }
        string CacheDirectory { get; }
        string DatabaseDirectory { get; }
        string PerlDirectory { get; }
        string AppUiDirectory { get; }
        string HomeDirectory { get; }
        string LogDirectory { get; }

        string GetFilesDirectory(string homeDirectory);
        string GetDatabaseDirectory(string homeDirectory);
    }
}
