/*
 * Creates a named table, or updates one from its current schema version.
 */
using System.Threading.Tasks;

namespace BRASATEC.Desktop.Wpf.Capi.App.Interfaces
{
    interface IDalMigrator
    {
        Task CreateAsync(string tableName);
        Task UpdateAsync(string tableName, int currentVersion);
    }
}
