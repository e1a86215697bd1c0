/*
 * Holds a table name paired with an integer schema version for that table.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Domain
{
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class SchemaVersion
    {
        public string TableName { get; set; }

        public int Version { get; set; }
    }
}
