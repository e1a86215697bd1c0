/*
 * Groups a header's data and checksum with the path and checksum of a zipped file.
 */
namespace CAPIDesktop.Models.Domain
{
    public class SplitSqliteInfo
    {
        public string HeaderData { get; set; }
        public string HeaderChecksum { get; set; }
        public string ZippedFilePath { get; set; }
        public string ZippedChecksum { get; set; }
    }
}
