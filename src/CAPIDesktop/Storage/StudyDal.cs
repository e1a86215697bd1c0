/*
 * Reads and updates a study's SQLite databases and admin files on disk. Every database method
 * opens its own connection through CreateConnection, which picks either the live database under
 * the study's admin folder or the backup copy in the cache directory, and disposes it before
 * returning, so no connection or transaction outlives a call. Table names are built by appending
 * suffixes such as _data1, _info, _map or _clists to the study name.
 * RefreshStudyVersionAndCredentialsAsync and SetStudyRespondentInfoAsync write their results back
 * onto the Study object, while the removal methods delete rows across the numbered data tables and
 * related tables and then VACUUM the affected files.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using CAPIDesktop.Extensions;
using CAPIDesktop.Interfaces;
using CAPIDesktop.Models.Domain;
using CAPIDesktop.Models.Json;
using CAPIDesktop.Utils;
using Capi.Windows.Utils;

namespace CAPIDesktop.Storage
{
    [ExcludeFromCodeCoverage]
    public class StudyDal : IStudyDal
    {
        #region Private Members

        /// <summary>
        /// Supplies CacheDirectory, the folder where CreateConnection looks for a study's backup
        /// database.
        /// </summary>
        private readonly IProvidePaths _pathsProvider;

        #endregion

        #region Constructors and Destructors

        public StudyDal(IProvidePaths pathsProvider)
        {
            _pathsProvider = pathsProvider;
        }

        #endregion

        #region IStudyDal Implementation

        /// <summary>
        /// True only when the study folder, the study name plus _qst.cgi and the study name plus
        /// .sqlite under admin all exist; if any one of the three is missing, the result is false
        /// and nothing is opened.
        /// </summary>
        public bool StudyIsLoaded(Study study)
        {
            return 
                Directory.Exists(study.LocalPath) &&
                File.Exists(Path.Combine(study.LocalPath, "admin", study.StudyName + "_qst.cgi")) &&
                File.Exists(Path.Combine(study.LocalPath, "admin", study.StudyName + ".sqlite"));
        }

        /// <summary>
        /// Perl files at or above this version get a hashed _access.cgi file for admin login; older
        /// ones keep plain credentials in _config.cgi. System.Version treats an undefined build as
        /// -1, so a two-part 9.13 compares below 9.13.0.
        /// </summary>
        private static readonly Version _minimumVersionForUserAccessFile = new Version(9, 13, 0);

        /// <summary>
        /// Reads the version from cgi-bin/admin.pl and stores it on the study, then settles the
        /// admin credentials by version. From 9.13.0 on, an existing access file is left alone;
        /// otherwise one is written, either from the saved username and password or from newly
        /// generated defaults. Below that version, the username and password are copied from the
        /// config file when it exists and left unchanged when it does not.
        /// </summary>
        public async Task RefreshStudyVersionAndCredentialsAsync(Study study)
        {
            var perlFilePath = Path.Combine(study.LocalPath, "cgi-bin", "admin.pl");
            study.SurveyPerlFilesVersion = await StudyUtils.GetSurveyPerlFilesVersion(perlFilePath).ConfigureAwait(false);

            if (study.SurveyPerlFilesVersion >= _minimumVersionForUserAccessFile)
            {
                var accessFilePath = Path.Combine(study.LocalPath, "admin", study.StudyName + "_access.cgi");
                bool accessFileExists = File.Exists(accessFilePath);
                // Both values must be non-empty; with only one of them set and no access file, the
                // next branch replaces both with defaults.
                bool hasCredentials = !string.IsNullOrEmpty(study.AdminUsername) && !string.IsNullOrEmpty(study.AdminPassword);

                if (!accessFileExists && hasCredentials)
                {
                    // Old study with saved credentials but no access file — migrate them
                    var (salt, hashedPassword) = HashPassword(study.AdminPassword);
                    WriteUserAccessFile(accessFilePath, study.AdminUsername, salt, hashedPassword);
                }
                else if (!accessFileExists)
                {
                    // Very old study with no credentials at all — generate defaults
                    study.AdminUsername = "admin";
                    // The plain password is kept only on the study object; the access file
                    // receives just the salt and the hash.
                    study.AdminPassword = GenerateRandomPassword();

                    var (salt, hashedPassword) = HashPassword(study.AdminPassword);
                    WriteUserAccessFile(accessFilePath, study.AdminUsername, salt, hashedPassword);
                }
            }
            else
            {
                var cgiFilePath = Path.Combine(study.LocalPath, "admin", study.StudyName + "_config.cgi");
                if (File.Exists(cgiFilePath))
                {
                    var cgiConfiguration = await StudyUtils.ReadStudyConfigFile(cgiFilePath).ConfigureAwait(false);
                    study.AdminUsername = cgiConfiguration["admin_username"];
                    study.AdminPassword = cgiConfiguration["admin_password"];
                }
            }
        }

        /// <summary>
        /// Resets the four counters, then fills them from the live database with one count grouped
        /// by response status and one count of rows that ended after the last sync.
        /// </summary>
        public async Task SetStudyRespondentInfoAsync(Study study)
        {
            // Zeroing first keeps a count at 0 when its status has no rows, because the grouped
            // query returns no row at all for an absent status.
            study.Completes = 0;
            study.Disqualifieds = 0;
            study.Incompletes = 0;
            study.RecordsPendingUpload = 0;

            using (var connection = CreateConnection(study, false))
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = $"SELECT `sys_RespStatus`, COUNT(*) FROM `{study.StudyName}_data1` GROUP BY `sys_RespStatus` ORDER BY `sys_RespStatus` DESC;";
                    using (var reader = await command.ExecuteReaderTrueAsync(CommandBehavior.Default).ConfigureAwait(false))
                    {
                        while (await reader.ReadTrueAsync().ConfigureAwait(false))
                        {
                            var respStatus = reader.GetInt32(0);
                            // Status 2 counts as incomplete, 4 as disqualified and 5 as complete;
                            // rows with any other status are read and ignored. Each status appears
                            // once in the grouped result, so the descending order does not change
                            // which value is kept.
                            switch (respStatus)
                            {
                                case 2:
                                    study.Incompletes = reader.GetInt32(1);
                                    break;
                                case 4:
                                    study.Disqualifieds = reader.GetInt32(1);
                                    break;
                                case 5:
                                    study.Completes = reader.GetInt32(1);
                                    break;
                            }
                        }
                    }
                }

                using (var command = connection.CreateCommand())
                {
                    // Counts rows whose end timestamp is strictly later than LastSync; a row that
                    // ended exactly at LastSync is not counted as pending.
                    command.CommandText = $"SELECT COUNT(*) FROM `{study.StudyName}_data1` WHERE `sys_EndTimeStamp` > @LastSync;";
                    command.Parameters.AddWithValue("@LastSync", study.LastSync);

                    var result = await command.ExecuteScalarTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
                    study.RecordsPendingUpload = Convert.ToInt32(result);
                }
            }
        }

        public async Task SetStudyDeviceId(Study study, string deviceId)
        {
            using (var connection = CreateConnection(study, false))
            {
                using (var command = connection.CreateCommand())
                {
                    // The update has no WHERE clause, so every row of the live _info table gets
                    // the same device id.
                    command.CommandText = $"UPDATE `{study.StudyName}_info` SET `capi_deviceid` = @capi_deviceid;";
                    command.Parameters.AddWithValue("@capi_deviceid", deviceId);

                    await command.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
                }
            }
        }
        
        public async Task<int> GetNumberOfDataTables(Study study, bool isBackup)
        {
            using (var connection = CreateConnection(study, isBackup))
            {
                using (var command = connection.CreateCommand())
                {
                    // The highest table number in _map is taken as the count of _dataN tables. An
                    // empty map gives DBNull, which counts as 0.
                    command.CommandText = $"SELECT MAX(`table`) FROM `{study.StudyName}_map`;";

                    var result = await command.ExecuteScalarTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
                    return result is DBNull ? 0 : Convert.ToInt32(result);
                }
            }
        }

        /// <summary>
        /// Counts backup rows for one respondent whose end timestamp is strictly greater than
        /// endTimestamp; 0 means the backup holds no later copy of that respondent.
        /// </summary>
        public async Task<int> GetRespondentCountByRespondentNumberAndTimestampUsingBackup(Study study, int respondentNumber, long endTimestamp)
        {
            using (var connection = CreateConnection(study, true))
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = $"SELECT COUNT(*) FROM `{study.StudyName}_data1` WHERE `sys_RespNum` = @sys_RespNum AND `sys_EndTimeStamp` > @sys_EndTimeStamp;";
                    command.Parameters.AddWithValue("@sys_RespNum", respondentNumber);
                    command.Parameters.AddWithValue("@sys_EndTimeStamp", endTimestamp);

                    var result = await command.ExecuteScalarTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
                    return Convert.ToInt32(result);
                }
            }
        }

        /// <summary>
        /// Deletes one respondent from the backup database's _clists, _design_log and _data1
        /// through _dataN tables. Each delete is its own statement with no enclosing transaction,
        /// so a failure partway through leaves the earlier deletes applied.
        /// </summary>
        public async Task RemoveRespondentUsingBackup(Study study, int respondentNumber, int numDataTables)
        {
            using (var connection = CreateConnection(study, true))
            {
                using (var command = connection.CreateCommand())
                {
                    // The parameter is added once and stays bound while CommandText is swapped for
                    // each delete.
                    command.Parameters.AddWithValue("@sys_RespNum", respondentNumber);

                    command.CommandText = $"DELETE FROM `{study.StudyName}_clists` WHERE `sys_RespNum` = @sys_RespNum;";
                    await command.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);

                    command.CommandText = $"DELETE FROM `{study.StudyName}_design_log` WHERE `sys_RespNum` = @sys_RespNum;";
                    await command.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);

                    // Runs for i from 1 through numDataTables, so a value of 3 deletes from
                    // _data1, _data2 and _data3; a value of 0 or less skips the data tables
                    // entirely.
                    for (int i = 1; i <= numDataTables; i++)
                    {
                        command.CommandText = $"DELETE FROM `{study.StudyName}_data{ i }` WHERE `sys_RespNum` = @sys_RespNum;";
                        await command.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
                    }
                }
            }
        }

        /// <summary>
        /// Drops five tables from the backup copy when present; IF EXISTS lets a table that is
        /// already gone pass without an error.
        /// </summary>
        public async Task DropExcessTablesFromBackup(Study study)
        {
            using (var connection = CreateConnection(study, true))
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = $"DROP TABLE IF EXISTS `{study.StudyName}_admin_log`;";
                    await command.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);

                    command.CommandText = $"DROP TABLE IF EXISTS `{study.StudyName}_passwords`;";
                    await command.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);

                    command.CommandText = $"DROP TABLE IF EXISTS `{study.StudyName}_saved_reports`;";
                    await command.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);

                    command.CommandText = $"DROP TABLE IF EXISTS `{study.StudyName}_quotas`;";
                    await command.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);

                    command.CommandText = $"DROP TABLE IF EXISTS `{study.StudyName}_survey_log`;";
                    await command.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
                }
            }

            // VACUUM rebuilds the file so the space held by the dropped tables is released; it
            // runs on a fresh connection after the first one has been disposed.
            await VacuumDatabase(study, true).ConfigureAwait(false);
        }

        /// <summary>
        /// Only _data1 is checked: true when it has at least one row in the live or backup
        /// database, as isBackup selects.
        /// </summary>
        public async Task<bool> HasRespondents(Study study, bool isBackup)
        {
            using (var connection = CreateConnection(study, isBackup))
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = $"SELECT COUNT(*) FROM `{study.StudyName}_data1`;";

                    var result = await command.ExecuteScalarTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
                    return Convert.ToInt32(result) > 0;
                }
            }
        }

        /// <summary>
        /// Sets close_survey and close_survey_msg on every row of the live _info table, since the
        /// update has no WHERE clause.
        /// </summary>
        public async Task UpdateStudyInfoClosedValues(Study study, int closeSurvey, string closeMessage)
        {
            using (var connection = CreateConnection(study, false))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = $"UPDATE `{study.StudyName}_info` SET `close_survey` = @close_survey, `close_survey_msg` = @close_survey_msg;";
                command.Parameters.AddWithValue("@close_survey", closeSurvey);
                command.Parameters.AddWithValue("@close_survey_msg", closeMessage);

                await command.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns, as a fully built list, the numbers of live respondents whose start timestamp is
        /// strictly before deleteBefore; no match gives an empty list.
        /// </summary>
        public async Task<IEnumerable<int>> GetRespondentsToDeleteBefore(Study study, long deleteBefore)
        {
            var results = new List<int>();

            using (var connection = CreateConnection(study, false))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = $"SELECT `sys_RespNum` FROM `{study.StudyName}_data1` WHERE `sys_StartTimeStamp` < @sys_StartTimeStamp;";
                command.Parameters.AddWithValue("@sys_StartTimeStamp", deleteBefore);

                using (var reader = await command.ExecuteReaderTrueAsync(CommandBehavior.Default).ConfigureAwait(false))
                {
                    while (await reader.ReadTrueAsync().ConfigureAwait(false))
                    {
                        results.Add(reader.GetInt32(0));
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Keeps each server entry whose number and exact start timestamp both match a row in the
        /// live _data1 table, running one query per entry on a shared connection. A repeated entry
        /// that matches is added again, and an empty input returns an empty list.
        /// </summary>
        public async Task<IEnumerable<int>> GetRespondentsToDelete(Study study, IEnumerable<DeleteRespondent> serverDeleteRespondents)
        {
            var results = new List<int>();

            using (var connection = CreateConnection(study, false))
            {
                foreach (var serverRespondent in serverDeleteRespondents)
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = $"SELECT 1 FROM `{study.StudyName}_data1` WHERE `sys_RespNum` = @sys_RespNum AND `sys_StartTimeStamp` = @sys_StartTimeStamp;";
                        command.Parameters.AddWithValue("@sys_RespNum", serverRespondent.RespondentNumber);
                        command.Parameters.AddWithValue("@sys_StartTimeStamp", serverRespondent.StartTime);

                        using (var reader = await command.ExecuteReaderTrueAsync(CommandBehavior.Default).ConfigureAwait(false))
                        {
                            // SELECT 1 yields a row only on a match, so the first read alone
                            // decides whether the respondent is kept.
                            if (await reader.ReadTrueAsync() && reader.GetInt32(0) == 1)
                            {
                                results.Add(serverRespondent.RespondentNumber);
                            }
                        }
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Splits respondents between the two databases: the listed ones are deleted from the live
        /// database and all others are deleted from the backup, in the data tables, _clists,
        /// _history and _design_log. For respondents 3 and 7, the live database loses 3 and 7 and
        /// the backup keeps only 3 and 7.
        /// </summary>
        public async Task RemoveRespondentsFromMainAndBackup(Study study, IEnumerable<int> respondents, int numDataTables)
        {
            // The numbers go straight into the SQL as a comma list, so 3, 7 and 12 become IN
            // (3,7,12).
            var respondentsString = string.Join(",", respondents);

            using (var mainConnection = CreateConnection(study, false))
            using (var backupConnection = CreateConnection(study, true))
            using (var mainTransaction = mainConnection.BeginTransaction())
            using (var backupTransaction = backupConnection.BeginTransaction())
            {
                // Each data table gets its IN delete on the live connection and its NOT IN delete
                // on the backup, both inside the two open transactions.
                for (int i = 1; i <= numDataTables; i++)
                {
                    using (var mainCommand = mainConnection.CreateCommand())
                    using (var backupCommand = backupConnection.CreateCommand())
                    {
                        mainCommand.CommandText = $"DELETE FROM `{study.StudyName}_data{i}` WHERE `sys_RespNum` IN ({respondentsString});";
                        backupCommand.CommandText = $"DELETE FROM `{study.StudyName}_data{i}` WHERE `sys_RespNum` NOT IN ({respondentsString});";
                        await mainCommand.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
                        await backupCommand.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
                    }
                }

                // The command on the main connection uses IN and the one on the backup connection
                // uses NOT IN, which is the same split as the data tables.
                using (var mainCommand = mainConnection.CreateCommand())
                using (var backupCommand = backupConnection.CreateCommand())
                {
                    mainCommand.CommandText = $"DELETE FROM `{study.StudyName}_clists` WHERE `sys_RespNum` IN ({respondentsString});";
                    backupCommand.CommandText = $"DELETE FROM `{study.StudyName}_clists` WHERE `sys_RespNum` NOT IN ({respondentsString});";
                    await mainCommand.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
                    await backupCommand.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
                }

                using (var mainCommand = mainConnection.CreateCommand())
                using (var backupCommand = backupConnection.CreateCommand())
                {
                    mainCommand.CommandText = $"DELETE FROM `{study.StudyName}_history` WHERE `sys_RespNum` IN ({respondentsString});";
                    backupCommand.CommandText = $"DELETE FROM `{study.StudyName}_history` WHERE `sys_RespNum` NOT IN ({respondentsString});";
                    await mainCommand.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
                    await backupCommand.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
                }

                using (var mainCommand = mainConnection.CreateCommand())
                using (var backupCommand = backupConnection.CreateCommand())
                {
                    mainCommand.CommandText = $"DELETE FROM `{ study.StudyName }_design_log` WHERE `sys_RespNum` IN ({ respondentsString });";
                    backupCommand.CommandText = $"DELETE FROM `{study.StudyName}_design_log` WHERE `sys_RespNum` NOT IN ({ respondentsString });";
                    await mainCommand.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
                    await backupCommand.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
                }

                // Nothing is committed until every delete on both connections has run; an
                // exception before this point leaves both transactions uncommitted, and disposing
                // them rolls the work back. The live database is committed before the backup.
                mainTransaction.Commit();
                backupTransaction.Commit();
            }

            // SQLite cannot VACUUM inside a transaction, so both files are compacted only after
            // the using block has committed and closed both connections.
            await VacuumDatabase(study, true).ConfigureAwait(false);
            await VacuumDatabase(study, false).ConfigureAwait(false);
        }

        public async Task UpdateStudyPathAsync(Study study)
        {
            // Stores the admin folder with forward slashes and a trailing slash, so a LocalPath of
            // C:\Studies\S1 becomes C:/Studies/S1/admin/.
            var studyPath = (Path.Combine(study.LocalPath, "admin")).Replace('\\', '/') + "/";

            using (var connection = CreateConnection(study, false))
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = $"UPDATE `{study.StudyName}_info` SET `study_path` = @study_path;";
                    command.Parameters.AddWithValue("@study_path", studyPath);

                    await command.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
                }
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Opens its own connection to the chosen database and runs VACUUM to rebuild the file and
        /// release unused pages.
        /// </summary>
        private async Task VacuumDatabase(Study study, bool isBackupDb)
        {
            using (var connection = CreateConnection(study, isBackupDb))
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "VACUUM;";
                    await command.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// The backup database is the study name plus .sqlite in the cache directory, and the live
        /// one is the same file name under the study's admin folder. A missing file throws
        /// InvalidOperationException before any SQL runs, so no method here creates a database; the
        /// caller must dispose the returned connection.
        /// </summary>
        private SQLiteConnection CreateConnection(Study study, bool isBackupDb)
        {
            string path;
            if (isBackupDb)
            {
                path = Path.Combine(_pathsProvider.CacheDirectory, study.StudyName + ".sqlite");
            }
            else
            {
                path = Path.Combine(study.LocalPath, "admin", study.StudyName + ".sqlite");
            }

            SQLiteConnection connection;

            if (File.Exists(path))
            {
                connection = SQLiteExtensions.OpenDatabase(path);
            }
            else
            {
                throw new InvalidOperationException("Could not connect to the " + study.StudyName + " study database.");
            }

            return connection;
        }

        /// <summary>
        /// Builds a 20-character password from the 62 letters and digits with a cryptographic
        /// generator; only the first character is restricted to the 52 letters.
        /// </summary>
        private string GenerateRandomPassword()
        {
            var minLength = 20;

            var allChars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

            var charsLength = allChars.Length;
            using (var random = RandomNumberGenerator.Create())
            {
                // The digits are the last 10 characters of allChars, so indexes 0 to 51 reach only
                // letters.
                var firstCharLength = charsLength - 10; // Don't include 10 numbers for first char.

                var sb = new StringBuilder();
                sb.Append(allChars[NextRandomIndex(random, firstCharLength)]);

                while (sb.Length < minLength)
                {
                    sb.Append(allChars[NextRandomIndex(random, charsLength)]);
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Returns a uniformly chosen index from 0 to maxExclusive minus 1; maxExclusive must be
        /// positive, as 0 would divide by zero.
        /// </summary>
        private static int NextRandomIndex(RandomNumberGenerator random, int maxExclusive)
        {
            var buffer = new byte[4];
            // Raw values at or above limit are drawn again so that every index gets equally many
            // raw values. For 62, uint.MaxValue % 62 is 3 and limit is 4294967292, so only the top
            // 4 values are rejected, leaving 69273666 values per index.
            var limit = uint.MaxValue - (uint.MaxValue % (uint)maxExclusive);
            uint value;

            do
            {
                random.GetBytes(buffer);
                value = BitConverter.ToUInt32(buffer, 0);
            }
            while (value >= limit);

            return (int)(value % (uint)maxExclusive);
        }

        /// <summary>
        /// Draws 32 random salt bytes and Base64-encodes them into a 44-character string, then
        /// hashes that string plus the password with SHA-256 into another 44-character Base64
        /// value.
        /// </summary>
        private (string Salt, string HashedPassword) HashPassword(string password)
        {
            byte[] saltBytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(saltBytes);
            }

            string salt = Convert.ToBase64String(saltBytes);

            using (var sha256 = SHA256.Create())
            {
                // The hash input is the UTF-8 bytes of the Base64 salt text followed by the
                // password, not the raw salt bytes, so any check must rebuild it the same way.
                byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(salt + password));
                string hashedPassword = Convert.ToBase64String(hashBytes);
                return (salt, hashedPassword);
            }
        }

        /// <summary>
        /// Overwrites fileName with a Perl hash literal holding a single user keyed by username,
        /// with Salt, Password and FullAccess set to 1.
        /// </summary>
        private void WriteUserAccessFile(string fileName, string username, string salt, string hashedPassword)
        {
            var sb = new StringBuilder();
            sb.AppendLine("{");
            // The username and hash are written into a Perl-hash literal. Base64 contains no quote
            // characters, so only the username has its backslashes, quotes, $ and @ escaped.
            sb.AppendLine("  \"" + username.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("@", "\\@") + "\" =>");
            sb.AppendLine("  {");
            sb.AppendLine("    \"Salt\" => \"" + salt + "\",");
            sb.AppendLine("    \"Password\" => \"" + hashedPassword + "\",");
            sb.AppendLine("    \"FullAccess\" => 1,");
            sb.AppendLine("  },");
            sb.AppendLine("}");

            // UTF8Encoding(false) writes no byte-order mark, so the file begins directly with the
            // opening brace.
            File.WriteAllText(fileName, sb.ToString(), new UTF8Encoding(false));
        }

        #endregion
    }
}
