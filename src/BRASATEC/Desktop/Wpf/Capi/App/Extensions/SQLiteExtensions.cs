/*
 * Opens SQLite database files and wraps blocking SQLite command calls in tasks. OpenDatabase
 * resolves the path, creates the parent folder, builds a connection string with fixed page, cache
 * and journal settings, and opens the connection. It then runs a database_list query whose results
 * are discarded. Errors while creating or opening the connection dispose the partial connection
 * and are rethrown as InvalidOperationException, with the resolved path in the message. A static
 * flag shared by every call records whether the native log handler has been attached.
 */
using System;
using System.Data.SQLite;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading.Tasks;

namespace BRASATEC.Desktop.Wpf.Capi.App.Extensions
{
    [ExcludeFromCodeCoverage]
    internal static class SQLiteExtensions
    {
        /// <summary>
        /// Set once the SQLiteLog handler is attached, so later OpenDatabase calls skip attaching
        /// another one.
        /// </summary>
        private static bool _nativeLogHooked = false;

        /// <summary>
        /// Returns an open connection that the caller owns and must dispose; throws
        /// ArgumentException for a null, empty or whitespace path.
        /// </summary>
        public static SQLiteConnection OpenDatabase(string dbPath)
        {
            if (string.IsNullOrWhiteSpace(dbPath))
            {
                throw new ArgumentException("Database path cannot be null or empty.", nameof(dbPath));
            }

            HookNativeLogOnce();

            // For example, '|DataDirectory|\app.db' resolves under the DataDirectory setting, or
            // under the app base directory when that setting is unset.
            string resolvedPath = ResolveDataSourcePath(dbPath);

            // Stays null if GetDirectoryName throws, because that exception is discarded.
            string directory = null;
            try
            {
                directory = Path.GetDirectoryName(resolvedPath);
            }
            catch
            {
            }

            // Creates any missing parent folders so SQLite can create a new file there; this runs
            // outside the try below, so an IO error here reaches the caller unwrapped.
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var connectionStringBuilder = new SQLiteConnectionStringBuilder
            {
                DataSource = resolvedPath,
                ReadOnly = false,
                Enlist = false
            };
            // These keys are set by name and passed into the connection string as written; with
            // Journal Mode Off, SQLite keeps no rollback journal.
            connectionStringBuilder["Max Page Count"] = 2147483646;
            connectionStringBuilder["Cache Size"] = 268435456;
            connectionStringBuilder["Page Size"] = 65536;
            connectionStringBuilder["Journal Mode"] = "Off";
            connectionStringBuilder["Count Changes"] = "Off";

            SQLiteConnection connection = null;

            try
            {
                connection = new SQLiteConnection(connectionStringBuilder.ConnectionString);
                connection.Open();

                // Reads the name and file columns of each attached database and discards them; any
                // failure here is ignored, so the open connection is still returned.
                try
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "PRAGMA database_list;";
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                SafeGetString(reader, 1);
                                SafeGetString(reader, 2);
                            }
                        }
                    }
                }
                catch
                {
                }

                return connection;
            }
            catch (SQLiteException ex)
            {
                // SQLite failures keep their result and error codes in the message, with HResult
                // shown as eight hex digits.
                var detailedMessage = string.Format(
                    "Failed to open SQLite database. ResolvedPath='{0}'. SQLite Message='{1}'. ResultCode={2}, ErrorCode={3}, HResult=0x{4:X8}.",
                    resolvedPath,
                    ex.Message,
                    ex.ResultCode,
                    ex.ErrorCode,
                    ex.HResult
                );

                // The connection is disposed before the throw because the caller never receives
                // it.
                DisposeQuietly(connection);
                throw new InvalidOperationException(detailedMessage, ex);
            }
            catch (Exception ex)
            {
                DisposeQuietly(connection);
                throw new InvalidOperationException(
                    "Failed to open SQLite database. ResolvedPath='" + resolvedPath + "'. " + ex.GetType().Name + ": " + ex.Message,
                    ex
                );
            }
        }

        /// <summary>
        /// Runs the blocking ExecuteReader on a thread-pool thread so callers can await it; the
        /// read itself stays synchronous, as in the three wrappers below.
        /// </summary>
        public static Task<SQLiteDataReader> ExecuteReaderTrueAsync(
            this SQLiteCommand command,
            System.Data.CommandBehavior commandBehavior = System.Data.CommandBehavior.Default
        )
        {
            return Task.Run(() => command.ExecuteReader(commandBehavior));
        }

        public static Task<bool> ReadTrueAsync(this SQLiteDataReader reader)
        {
            return Task.Run(() => reader.Read());
        }

        public static Task<int> ExecuteNonQueryTrueAsync(
            this SQLiteCommand command,
            System.Data.CommandBehavior commandBehavior = System.Data.CommandBehavior.Default
        )
        {
            return Task.Run(() => command.ExecuteNonQuery(commandBehavior));
        }

        public static Task<object> ExecuteScalarTrueAsync(
            this SQLiteCommand command,
            System.Data.CommandBehavior commandBehavior = System.Data.CommandBehavior.Default
        )
        {
            return Task.Run(() => command.ExecuteScalar(commandBehavior));
        }

        /// <summary>
        /// If attaching the handler throws, the flag stays false and the next OpenDatabase call
        /// tries again.
        /// </summary>
        private static void HookNativeLogOnce()
        {
            if (_nativeLogHooked) return;

            try
            {
                SQLiteLog.Log += (sender, e) =>
                {
                    try
                    {
                    }
                    catch
                    {
                    }
                };

                _nativeLogHooked = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the input unchanged when it is blank, or when any path call throws, for example
        /// on invalid characters.
        /// </summary>
        private static string ResolveDataSourcePath(string dataSource)
        {
            if (string.IsNullOrWhiteSpace(dataSource))
            {
                return dataSource ?? string.Empty;
            }

            try
            {
                // Handle explicit |DataDirectory| prefix.
                if (dataSource.StartsWith("|DataDirectory|", StringComparison.OrdinalIgnoreCase))
                {
                    var dataDirectory = AppDomain.CurrentDomain.GetData("DataDirectory") as string;
                    // Leading separators are stripped so Path.Combine does not treat the suffix as
                    // rooted and drop the base directory.
                    var suffix = dataSource.Substring("|DataDirectory|".Length).TrimStart(
                        Path.DirectorySeparatorChar,
                        Path.AltDirectorySeparatorChar
                    );

                    var baseDir = string.IsNullOrEmpty(dataDirectory)
                        ? AppDomain.CurrentDomain.BaseDirectory
                        : dataDirectory;

                    return Path.GetFullPath(Path.Combine(baseDir, suffix));
                }

                // Absolute path.
                if (Path.IsPathRooted(dataSource))
                {
                    return Path.GetFullPath(dataSource);
                }

                // Default relative to app base directory.
                return Path.GetFullPath(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dataSource)
                );
            }
            catch
            {
                return dataSource;
            }
        }

        /// <summary>
        /// Swallows any exception from Dispose so that the original open error is the one rethrown.
        /// </summary>
        private static void DisposeQuietly(IDisposable disposable)
        {
            try
            {
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns an empty string both for a NULL column and for any read error.
        /// </summary>
        private static string SafeGetString(SQLiteDataReader reader, int ordinal)
        {
            try
            {
                if (!reader.IsDBNull(ordinal))
                {
                    return reader.GetString(ordinal);
                }

                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
