/*
 * Groups, for one named table, its latest version, a list of versioned migration steps that starts
 * empty, and an async action that creates it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Data.SQLite;

namespace CAPIDesktop.Storage
{
    public class TableMigrationInfo
    {
        public string TableName { get; set; }
        public int LatestVersion { get; set; }
        public List<TableMigration> Migrations { get; set; } = new List<TableMigration>();
        public Func<SQLiteConnection, Task> CreateAction { get; set; }
    }
}
