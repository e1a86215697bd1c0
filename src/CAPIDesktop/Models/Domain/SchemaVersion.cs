/*
 * Pairs a table name with an integer version number.
 */
namespace CAPIDesktop.Models.Domain
{
    public class SchemaVersion
    {
        public string TableName { get; set; }
        public int Version { get; set; }
    }
}
