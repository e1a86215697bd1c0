/*
 * Creates and upgrades the tables of the desktop SQLite database, recording each table's schema
 * version in a `schema_versions` table. The constructor registers a create delegate, a latest
 * version and numbered migration delegates for each table. CreateAsync and UpdateAsync look up an
 * entry by table name, open a new connection to the database file and run either the create
 * delegate or, in ascending version order, each migration above the caller's version. Each data
 * table's create delegate inserts that table's `schema_versions` row, so `schema_versions` must be
 * created first. Each migration runs in its own transaction and sets that row to its own version.
 * These methods never read `schema_versions`; the caller supplies the current version.
 */
using BRASATEC.Desktop.Wpf.Capi.App.Extensions;
using BRASATEC.Desktop.Wpf.Capi.App.Interfaces;
using BRASATEC.Desktop.Wpf.Capi.App.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace BRASATEC.Desktop.Wpf.Capi.App.Storage
{
    [ExcludeFromCodeCoverage]
    internal class CapiDalMigrator : IDalMigrator
    {
        /// <summary>
        /// Registry of known tables, filled once in the constructor and only read afterwards;
        /// lookups expect at most one entry per table name.
        /// </summary>
        private readonly List<TableMigrationInfo> _migrationInfoSet;
        /// <summary>
        /// Kept for MigrateStudiesV3ToV4, which finds each study's local files under its
        /// FilesDirectory.
        /// </summary>
        private readonly IProvidePaths _pathsProvider;
        /// <summary>
        /// Every call opens its own connection to this one fixed file inside DatabaseDirectory.
        /// </summary>
        private readonly String _dbPath;

        public CapiDalMigrator(IProvidePaths pathsProvider)
        {
            // The registration order below puts `schema_versions` first. The other create
            // delegates insert into it, so it has to exist before any of them run.
            _pathsProvider = pathsProvider;
            _dbPath = Path.Combine(pathsProvider.DatabaseDirectory, "capi_desktop.sqlite");
            _migrationInfoSet = new List<TableMigrationInfo>();

            // Adding "schema_versions" info
            TableMigrationInfo schemaVersionsInfo = new TableMigrationInfo()
            {
                TableName = Names.SchemaVersionsName,
                LatestVersion = Names.SchemaVersionsLatestVersion,
                CreateAction = CreateSchemaVersions
            };
            // `schema_versions` registers no migrations, so UpdateAsync can only accept its latest
            // version for this table.
            _migrationInfoSet.Add(schemaVersionsInfo);

            // Adding "studies" info
            TableMigrationInfo studiesInfo = new TableMigrationInfo()
            {
                TableName = Names.StudiesName,
                LatestVersion = Names.StudiesLatestVersion,
                CreateAction = CreateStudies
            };
            // Each migration's Version is the version the table has after it runs. UpdateAsync
            // selects migrations by this number, so the step from version N to N+1 must be
            // registered as N+1.
            studiesInfo.Migrations.Add(new TableMigration() { Version = 2, MigrationAction = MigrateStudiesV1ToV2 });
            studiesInfo.Migrations.Add(new TableMigration() { Version = 3, MigrationAction = MigrateStudiesV2ToV3 });
            studiesInfo.Migrations.Add(new TableMigration() { Version = 4, MigrationAction = MigrateStudiesV3ToV4 });
            _migrationInfoSet.Add(studiesInfo);

            // Adding "projects" info
            TableMigrationInfo projectsInfo = new TableMigrationInfo()
            {
                TableName = Names.ProjectsName,
                LatestVersion = Names.ProjectsLatestVersion,
                CreateAction = CreateProjects
            };
            projectsInfo.Migrations.Add(new TableMigration() { Version = 2, MigrationAction = MigrateProjectsV1ToV2 });
            _migrationInfoSet.Add(projectsInfo);

            // Adding "settings" info
            TableMigrationInfo settingsInfo = new TableMigrationInfo()
            {
                TableName = Names.SettingsName,
                LatestVersion = Names.SettingsLatestVersion,
                CreateAction = CreateSettings
            };
            settingsInfo.Migrations.Add(new TableMigration() { Version = 2, MigrationAction = MigrateSettingsV1ToV2 });
            _migrationInfoSet.Add(settingsInfo);
        }

        /// <summary>
        /// Runs the table's create delegate on a new connection that is disposed when it finishes.
        /// SingleOrDefault returns null for an unknown name, which is turned into an
        /// InvalidOperationException, and it throws if two entries share a name.
        /// </summary>
        public async Task CreateAsync(String tableName)
        {
            using (SQLiteConnection connection = _dbPath.OpenDatabase())
            {
                TableMigrationInfo tableInfo = _migrationInfoSet.SingleOrDefault(t => t.TableName == tableName);
                if (tableInfo == null)
                {
                    throw new InvalidOperationException($"Unexpected table name {tableName} was passed to CreateAsync!");
                }

                await tableInfo.CreateAction(connection).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Brings a table from currentVersion up to the newest registered migration. A version
        /// above LatestVersion throws, and a version equal to it returns without touching the
        /// database.
        /// </summary>
        public async Task UpdateAsync(String tableName, Int32 currentVersion)
        {
            using (SQLiteConnection connection = _dbPath.OpenDatabase())
            {
                TableMigrationInfo tableInfo = _migrationInfoSet.SingleOrDefault(t => t.TableName == tableName);
                if (tableInfo == null)
                {
                    throw new InvalidOperationException($"Unexpected table name {tableName} was passed to UpdateAsync!");
                }

                if (tableInfo.LatestVersion < currentVersion)
                {
                    throw new InvalidOperationException($"Unexpected table version {currentVersion} was passed to {nameof(UpdateAsync)}!");
                }
                else if (currentVersion == tableInfo.LatestVersion)
                {
                    return;
                }

                // With the constructor's registrations, `schema_versions` is the only table with
                // no migrations. Its only accepted version is its latest one, so it returns early
                // before this check.
                if (tableInfo.Migrations == null)
                {
                    throw new InvalidOperationException($"The {nameof(TableMigrationInfo)} for table {tableInfo.TableName} does not have any migrations.");
                }

                // Migrations are filtered and sorted here, not taken in list order. For example,
                // studies at version 2 runs the version 3 step and then the version 4 step. Each
                // step commits on its own, so if the version 4 step fails, the table stays at
                // version 3 and its row says 3.
                var outstandingMigrations = tableInfo.Migrations.Where(m => m.Version > currentVersion)
                                                                .OrderBy(m => m.Version);
                foreach (TableMigration migration in outstandingMigrations)
                {
                    await migration.MigrationAction(connection).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Creates only the version table itself, with `table_name` as the primary key. It does not
        /// insert a row for itself.
        /// </summary>
        private async Task CreateSchemaVersions(SQLiteConnection connection)
        {
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = "CREATE TABLE `schema_versions` (`table_name` TEXT COLLATE NOCASE NOT NULL, `schema_version` INTEGER NOT NULL, PRIMARY KEY (`table_name`));";
                await command.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Creates the studies table in its latest shape, so a fresh table needs no migrations. The
        /// shape includes `should_apply_changes` from v3 and the three nullable text columns from
        /// v4.
        /// </summary>
        private async Task CreateStudies(SQLiteConnection connection)
        {
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = "CREATE TABLE `studies` (`id` TEXT COLLATE BINARY NOT NULL, `project_link` TEXT COLLATE NOCASE NOT NULL, `project_name` TEXT COLLATE NOCASE NOT NULL, `study_server_path` TEXT COLLATE NOCASE NOT NULL, `study_name` TEXT COLLATE NOCASE NOT NULL, `last_sync` INTEGER NOT NULL, `should_apply_changes` INTEGER NOT NULL, `admin_username` TEXT COLLATE BINARY NULL, `admin_password` TEXT COLLATE BINARY NULL, `perl_files_version` TEXT COLLATE BINARY NULL, PRIMARY KEY (`id`));";
                await command.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
            }

            // The second insert for the same table name would fail on the `table_name` primary
            // key. The table creation and this insert are separate statements with no transaction
            // around them.
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = "INSERT INTO `schema_versions` (`table_name`, `schema_version`) VALUES (@table_name, @schema_version);";
                command.Parameters.AddWithValue("@table_name", Names.StudiesName);
                command.Parameters.AddWithValue("@schema_version", Names.StudiesLatestVersion);
                await command.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Rebuilds studies by copying six columns into an untyped temporary table, dropping the
        /// original, recreating it with explicit collations and a primary key on `id`, and copying
        /// the rows back. Only these six columns survive the rebuild.
        /// </summary>
        private async Task MigrateStudiesV1ToV2(SQLiteConnection connection)
        {
            // The transaction covers both the rebuild and the version update. If either command
            // throws, the transaction is disposed without Commit and SQLite rolls the work back.
            using (SQLiteTransaction transaction = connection.BeginTransaction())
            {
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    // All six statements are put into one CommandText and run by a single execute
                    // call.
                    command.CommandText = "CREATE TEMPORARY TABLE `studies_backup`(`id`, `project_link`, `project_name`, `study_server_path`, `study_name`, `last_sync`);";
                    command.CommandText += "INSERT INTO `studies_backup` SELECT `id`, `project_link`, `project_name`, `study_server_path`, `study_name`, `last_sync` FROM `studies`;";
                    command.CommandText += "DROP TABLE `studies`;";
                    command.CommandText += "CREATE TABLE `studies` (`id` TEXT COLLATE BINARY NOT NULL, `project_link` TEXT COLLATE NOCASE NOT NULL, `project_name` TEXT COLLATE NOCASE NOT NULL, `study_server_path` TEXT COLLATE NOCASE NOT NULL, `study_name` TEXT COLLATE NOCASE NOT NULL, `last_sync` INTEGER NOT NULL, PRIMARY KEY (`id`));";
                    command.CommandText += "INSERT INTO `studies` SELECT `id`, `project_link`, `project_name`, `study_server_path`, `study_name`, `last_sync` FROM `studies_backup`;";
                    command.CommandText += "DROP TABLE `studies_backup`;";
                    await command.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
                }

                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "UPDATE `schema_versions` SET `schema_version` = @schema_version WHERE `table_name` = @table_name;";
                    command.Parameters.AddWithValue("@schema_version", 2);
                    command.Parameters.AddWithValue("@table_name", Names.StudiesName);
                    await command.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// Adds `should_apply_changes` to existing study rows and records version 3.
        /// </summary>
        private async Task MigrateStudiesV2ToV3(SQLiteConnection connection)
        {
            using (SQLiteTransaction transaction = connection.BeginTransaction())
            {
                // Add "should_apply_changes" column
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    // SQLite only allows ADD COLUMN with NOT NULL when a non-null default is
                    // given. The DEFAULT 0 also becomes the value of every existing row.
                    command.CommandText = "ALTER TABLE `studies` ADD COLUMN `should_apply_changes` INTEGER NOT NULL DEFAULT 0;";
                    await command.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
                }

                // Bump schema version
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "UPDATE `schema_versions` SET `schema_version` = @schema_version WHERE `table_name` = @table_name;";
                    command.Parameters.AddWithValue("@schema_version", 3);
                    command.Parameters.AddWithValue("@table_name", Names.StudiesName);
                    await command.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// Adds three nullable columns. It then fills them for each study from files on disk under
        /// the study's local folder, and records version 4.
        /// </summary>
        private async Task MigrateStudiesV3ToV4(SQLiteConnection connection)
        {
            using (SQLiteTransaction transaction = connection.BeginTransaction())
            {
                // Add "admin_username", "admin_password" and "perl_files_version" column
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    // SQLite's ALTER TABLE adds one column per statement, so the same command
                    // object is run three times with different text.
                    command.CommandText = "ALTER TABLE `studies` ADD COLUMN `admin_username` TEXT COLLATE BINARY NULL;";
                    await command.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
                    command.CommandText = "ALTER TABLE `studies` ADD COLUMN `admin_password` TEXT COLLATE BINARY NULL;";
                    await command.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
                    command.CommandText = "ALTER TABLE `studies` ADD COLUMN `perl_files_version` TEXT COLLATE BINARY NULL;";
                    await command.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
                }

                // Read studies and seek admin passwords and perl admin tool version from study local folder structure
                // "UPDATE" studies table at same time
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    // Rows are buffered in this list because the same command object is reused for
                    // the updates. Those updates only run after the reader has been disposed.
                    List<(String Id, String Username, String Password, String PerlAdminVersion)> studies = new List<(String Id, String Username, String Password, String PerlAdminVersion)>();
                    command.CommandText = "SELECT `id`, `project_name`, `study_name` FROM `studies`;";
                    using (SQLiteDataReader reader = await command.ExecuteReaderTrueAsync(CommandBehavior.Default).ConfigureAwait(false))
                    {
                        while (await reader.ReadTrueAsync().ConfigureAwait(false))
                        {
                            String id = reader.GetString(0);
                            String projectName = reader.GetString(1);
                            String studyName = reader.GetString(2);

                            // Builds the study's local folder from FilesDirectory, the literal
                            // "projects", the project name and the study name. For example,
                            // project P and study S give FilesDirectory\projects\P\S.
                            String studyLocalPath = Path.Combine(_pathsProvider.FilesDirectory, "projects", projectName, studyName);
                            Version perlFilesVersion = await StudyUtils.GetSurveyPerlFilesVersion(Path.Combine(studyLocalPath, "cgi-bin", "admin.pl"));
                            // A null Version leaves the column null. Otherwise the string form of
                            // the Version is stored, for example "1.2.3".
                            String perlAdminVersion = perlFilesVersion != null ? $"{perlFilesVersion}" : null;
                            String username = null;
                            String password = null;
                            // The config file is named after the study, for example S_config.cgi
                            // inside the S study's admin folder. When that file is absent,
                            // username and password stay null.
                            String studyConfigFile = Path.Combine(studyLocalPath, "admin", $"{studyName}_config.cgi");
                            if (File.Exists(studyConfigFile))
                            {
                                var result = await StudyUtils.ReadStudyConfigFile(studyConfigFile).ConfigureAwait(false);
                                username = result["admin_username"];
                                password = result["admin_password"];
                            }
                            studies.Add((id, username, password, perlAdminVersion));
                        }
                    }

                    // One UPDATE per buffered study, matched by `id`. A study whose files were not
                    // found gets nulls written to the new columns.
                    command.CommandText = "UPDATE `studies` SET `admin_username` = @admin_username, `admin_password` = @admin_password, `perl_files_version` = @perl_files_version WHERE `id` = @id;";
                    foreach ((String Id, String Username, String Password, String PerlAdminVersion) in studies)
                    {
                        // Clearing is needed because the command and its parameter names are
                        // reused on every pass. Without it, each pass would add a second set of
                        // parameters with the same names.
                        command.Parameters.Clear();
                        command.Parameters.AddWithValue("@admin_username", Username);
                        command.Parameters.AddWithValue("@admin_password", Password);
                        command.Parameters.AddWithValue("@perl_files_version", PerlAdminVersion);
                        command.Parameters.AddWithValue("@id", Id);
                        await command.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
                    }
                }

                // Bump schema version
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    // The version row is written inside the same transaction. It becomes 4 only if
                    // the columns and every row update commit together.
                    command.CommandText = "UPDATE `schema_versions` SET `schema_version` = @schema_version WHERE `table_name` = @table_name;";
                    command.Parameters.AddWithValue("@schema_version", 4);
                    command.Parameters.AddWithValue("@table_name", Names.StudiesName);
                    await command.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// Creates the projects table keyed by `link`, with the same definition that
        /// MigrateProjectsV1ToV2 builds. A new table is therefore already at the latest version.
        /// </summary>
        private async Task CreateProjects(SQLiteConnection connection)
        {
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = "CREATE TABLE `projects` (`link` TEXT COLLATE NOCASE NOT NULL, `password` TEXT COLLATE BINARY, `deleting` INTEGER NOT NULL, PRIMARY KEY (`link`));";
                await command.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
            }

            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = "INSERT INTO `schema_versions` (`table_name`, `schema_version`) VALUES (@table_name, @schema_version);";
                command.Parameters.AddWithValue("@table_name", Names.ProjectsName);
                command.Parameters.AddWithValue("@schema_version", Names.ProjectsLatestVersion);
                await command.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Rebuilds projects through an untyped temporary copy. It uses the same drop-and-recreate
        /// steps as the studies v1 to v2 step and keeps the `link`, `password` and `deleting`
        /// columns.
        /// </summary>
        private async Task MigrateProjectsV1ToV2(SQLiteConnection connection)
        {
            using (SQLiteTransaction transaction = connection.BeginTransaction())
            {
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "CREATE TEMPORARY TABLE `projects_backup`(`link`, `password`, `deleting`);";
                    command.CommandText += "INSERT INTO `projects_backup` SELECT `link`, `password`, `deleting` FROM `projects`;";
                    command.CommandText += "DROP TABLE `projects`;";
                    command.CommandText += "CREATE TABLE `projects` (`link` TEXT COLLATE NOCASE NOT NULL, `password` TEXT COLLATE BINARY, `deleting` INTEGER NOT NULL, PRIMARY KEY (`link`));";
                    command.CommandText += "INSERT INTO `projects` SELECT `link`, `password`, `deleting` FROM `projects_backup`;";
                    command.CommandText += "DROP TABLE `projects_backup`;";
                    await command.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
                }

                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "UPDATE `schema_versions` SET `schema_version` = @schema_version WHERE `table_name` = @table_name;";
                    command.Parameters.AddWithValue("@schema_version", 2);
                    command.Parameters.AddWithValue("@table_name", Names.ProjectsName);
                    await command.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
                }

                // Committing last makes the rebuild and the move to version 2 take effect
                // together. A failure in either command leaves version 1 and the old table in
                // place.
                transaction.Commit();
            }
        }

        /// <summary>
        /// Creates settings with `sync_timeout_minutes` already present. Its DEFAULT 1 is the same
        /// default that the v1 to v2 migration adds.
        /// </summary>
        private async Task CreateSettings(SQLiteConnection connection)
        {
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = "CREATE TABLE `settings` (`device_id` TEXT COLLATE BINARY NOT NULL, `sync` INTEGER NOT NULL, `network` INTEGER NOT NULL, `sync_timeout_minutes` INTEGER NOT NULL DEFAULT 1, PRIMARY KEY (`device_id`));";
                await command.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
            }

            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = "INSERT INTO `schema_versions` (`table_name`, `schema_version`) VALUES (@table_name, @schema_version);";
                command.Parameters.AddWithValue("@table_name", Names.SettingsName);
                command.Parameters.AddWithValue("@schema_version", Names.SettingsLatestVersion);
                await command.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Adds `sync_timeout_minutes` to an existing settings table and records version 2.
        /// </summary>
        private async Task MigrateSettingsV1ToV2(SQLiteConnection connection)
        {
            using (SQLiteTransaction transaction = connection.BeginTransaction())
            {
                // Add "sync_timeout_minutes" column
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    // The non-null default is required for a NOT NULL column added by ALTER TABLE.
                    // Every settings row that already exists gets the value 1.
                    command.CommandText = "ALTER TABLE `settings` ADD COLUMN `sync_timeout_minutes` INTEGER NOT NULL DEFAULT 1;";
                    await command.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
                }

                // Bump schema version
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "UPDATE `schema_versions` SET `schema_version` = @schema_version WHERE `table_name` = @table_name;";
                    command.Parameters.AddWithValue("@schema_version", 2);
                    command.Parameters.AddWithValue("@table_name", Names.SettingsName);
                    await command.ExecuteNonQueryTrueAsync(CommandBehavior.Default).ConfigureAwait(false);
                }

                transaction.Commit();
            }
        }
    }
}
