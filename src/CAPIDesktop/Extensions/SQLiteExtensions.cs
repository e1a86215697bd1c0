/*
 * Opens SQLite connections with one fixed set of connection-string options, and wraps the blocking
 * command and reader calls in Task.Run so callers can await them. Those calls then run on
 * thread-pool threads instead of blocking the calling thread.
 */
using System.Data;
using System.Data.SQLite;
using System.Threading.Tasks;

namespace CAPIDesktop.Extensions
{
    internal static class SQLiteExtensions
    {
        public static SQLiteConnection OpenDatabase(this string databasename, bool @readonly = false)
        {
            var readOnlyString = @readonly ? bool.TrueString : bool.FalseString;
            // The connection is already open when returned, so the caller owns it and must dispose
            // it. Read Only comes from the flag, and Journal Mode=Off means no rollback journal is
            // kept.
            return new SQLiteConnection($"Data Source={databasename};Max Page Count=2147483646;Cache Size=268435456;Page Size=65536;Journal Mode=Off;Count Changes=Off;Read Only={readOnlyString};Enlist=N;")
                .OpenAndReturn();
        }

        public static Task<SQLiteDataReader> ExecuteReaderTrueAsync(this SQLiteCommand command, CommandBehavior commandBehavior = CommandBehavior.Default)
        {
            // Each of these wrappers only moves the synchronous call onto a thread-pool thread.
            // Exceptions surface when the task is awaited.
            return Task.Run(() => command.ExecuteReader(commandBehavior));
        }

        public static Task<bool> ReadTrueAsync(this SQLiteDataReader reader)
        {
            return Task.Run(() => reader.Read());
        }

        public static Task<int> ExecuteNonQueryTrueAsync(this SQLiteCommand command, CommandBehavior commandBehavior = CommandBehavior.Default)
        {
            return Task.Run(() => command.ExecuteNonQuery(commandBehavior));
        }

        public static Task<object> ExecuteScalarTrueAsync(this SQLiteCommand command, CommandBehavior commandBehavior = CommandBehavior.Default)
        {
            return Task.Run(() => command.ExecuteScalar(commandBehavior));
        }
    }
}
