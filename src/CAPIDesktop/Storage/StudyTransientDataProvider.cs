/*
 * Fills a study's complete, disqualified, incomplete and pending-upload counts by querying its
 * local SQLite database. SetStudyRespondentInfoAsync zeroes the counts and stops if the study
 * folder is missing. Otherwise it opens the database through CreateConnection and runs two queries
 * on the study's <name>_data1 table on one connection: one counts rows grouped by sys_RespStatus,
 * the other counts rows whose end timestamp is after the last sync.
 */
namespace CAPIDesktop.Storage
{
    using System;
    using System.Data;
    using System.Data.SQLite;
    using System.IO;
    using System.Threading.Tasks;

    using CAPIDesktop.Extensions;
    using Interfaces;
    using Models.Domain;

    public class StudyTransientDataProvider : IStudyTransientDataProvider
    {
        public async Task SetStudyRespondentInfoAsync(Study study)
        {
            // Zeroing first means a missing folder, or a status with no rows, reports 0 instead of
            // a value left over from an earlier call.
            study.Completes = 0;
            study.Disqualifieds = 0;
            study.Incompletes = 0;
            study.RecordsPendingUpload = 0;

            if (!Directory.Exists(study.LocalPath))
            {
                return;
            }

            // Doubling backticks keeps the name inside the quoted identifier, so a`b gives
            // `a``b_data1`; a null name gives the table `_data1`.
            var tableName = (study.StudyName ?? string.Empty).Replace("`", "``");

            using (var connection = this.CreateConnection(study))
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = $"SELECT `sys_RespStatus`, COUNT(*) FROM `{tableName}_data1` GROUP BY `sys_RespStatus` ORDER BY `sys_RespStatus` DESC;";
                    using (var reader = await command.ExecuteReaderTrueAsync(CommandBehavior.Default).ConfigureAwait(false))
                    {
                        while (await reader.ReadTrueAsync().ConfigureAwait(false))
                        {
                            // Only status codes 2, 4 and 5 are mapped; rows with any other status
                            // are counted by the query but ignored here.
                            switch (reader.GetInt32(0))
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
                    // LastSync goes in as a parameter, so only the escaped table name is built
                    // into the SQL text.
                    command.CommandText = $"SELECT COUNT(*) FROM `{tableName}_data1` WHERE `sys_EndTimeStamp` > @LastSync;";
                    command.Parameters.AddWithValue("@LastSync", study.LastSync);
                    var records = await command.ExecuteScalarTrueAsync(CommandBehavior.Default).ConfigureAwait(false);

                    // The count arrives as an object; Convert.ToInt32 throws OverflowException if
                    // it exceeds Int32.MaxValue.
                    study.RecordsPendingUpload = Convert.ToInt32(records);
                }
            }
        }

        private SQLiteConnection CreateConnection(Study study)
        {
            SQLiteConnection connection = null;
            // Expects the file at <LocalPath>/admin/<StudyName>.sqlite; if the folder exists but
            // this file does not, the exception reaches the caller of SetStudyRespondentInfoAsync
            // with the counts already zeroed.
            var db = new FileInfo(Path.Combine(study.LocalPath, "admin", $"{study.StudyName}.sqlite"));
            if (db.Exists)
            {
                connection = db.FullName.OpenDatabase(false);
            }
            else
            {
                throw new InvalidOperationException($"Could not connect to the {study.StudyName} study database.");
            }

            return connection;
        }
    }
}
