/*
 * Groups four strings set by callers: a header string with its checksum, and a zipped file path
 * with that file's checksum.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Domain
{
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class SplitSqliteInfo
    {
        public string HeaderData { get; set; }

        public string HeaderChecksum { get; set; }

        public string ZippedFilePath { get; set; }

        public string ZippedChecksum { get; set; }
    }
}
