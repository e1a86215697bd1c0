/*
 * Pairs a version number with an async step run against an open SQLite connection.
 */
using System;
using System.Threading.Tasks;
using System.Data.SQLite;

namespace CAPIDesktop.Storage
{
    public class TableMigration
    {
        public int Version { get; set; }
        public Func<SQLiteConnection, Task> MigrationAction { get; set; }
    }
}
