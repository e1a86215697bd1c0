using System;
using System.Threading.Tasks;
using System.Data.SQLite;

namespace BRASATEC.Desktop.Wpf.Capi.App.Storage
{
    /// <summary>
    /// One migration step, tagged with the schema version it brings the table to.
    /// </summary>
    internal class TableMigration
    {
        public int Version { get; set; }
        public Func<SQLiteConnection, Task> MigrationAction { get; set; }
    }
}
