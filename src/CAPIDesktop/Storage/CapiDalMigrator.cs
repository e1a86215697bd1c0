/*
 * Creates and upgrades the tables of the desktop SQLite database one table at a time. The
 * constructor registers, for each table, its name, latest version, a create action and numbered
 * migrations; CreateAsync and UpdateAsync look up that entry by name, open a connection to
 * capi_desktop.sqlite in the database directory, and run either the create action or each pending
 * migration on that one connection. Each create action except the one for schema_versions writes
 * the table's latest version into schema_versions, and each migration updates that row in the same
 * transaction as its schema change. So schema_versions must exist before any other table is
 * created or migrated.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CAPIDesktop.Extensions;
using CAPIDesktop.Interfaces;
using Capi.Windows.Utils;

namespace CAPIDesktop.Storage
{
    /// <summary>
    /// Keeps one registration per table; adding a schema change means touching the Create method, a
    /// new Migrate method, its registration here and the matching latest-version constant together.
    /// </summary>
    public class CapiDalMigrator : IDalMigrator
    {
        #region Migration info and initialization

        /// <summary>
        /// One entry per table name; CreateAsync and UpdateAsync use SingleOrDefault, so
        /// registering the same name twice makes every lookup for it throw.
        /// </summary>
        private readonly List<TableMigrationInfo> _migrationInfoSet;

        /// <summary>
        /// Used only by MigrateStudiesV3ToV4, which needs FilesDirectory to find each study's local
        /// files.
        /// </summary>
        private readonly IProvidePaths _pathsProvider;
        
        /// <summary>
        /// Fixed when the object is built; each public call opens its own connection to this path
        /// and disposes it before returning.
        /// </summary>
        private readonly string _dbPath;

        /// <summary>
        /// Registration order here does not decide execution order; UpdateAsync sorts a table's
        /// migrations by Version itself.
        /// </summary>
        public CapiDalMigrator(IProvidePaths pathsProvider)
        {
            _pathsProvider = pathsProvider;
            
            // The file name is fixed, so every instance made with the same paths provider works on
            // the same database file.
            _dbPath = Path.Combine(pathsProvider.DatabaseDirectory, "capi_desktop.sqlite");
            _migrationInfoSet = new List<TableMigrationInfo>();
            
            // "schema_versions" table, version 1.
            {
                // No migrations are added for this table, so UpdateAsync on it with a version
                // below the latest finds nothing to run and returns without a change.
                var info = new TableMigrationInfo
                {
                    TableName = Names.SchemaVersionsName,
                    LatestVersion = Names.SchemaVersionsLatestVersion,
                    CreateAction = CreateSchemaVersions,
                };
                
                _migrationInfoSet.Add(info);
            }
            
            // "studies" table, version 4.
            {
                var info = new TableMigrationInfo
                {
                    TableName = Names.StudiesName,
                    LatestVersion = Names.StudiesLatestVersion,
                    CreateAction = CreateStudies,
                };
                
                // Each Version is the version the table has after that action runs, so an action
                // registered as 2 expects a version 1 table, and the last Version should equal
                // LatestVersion.
                info.Migrations.Add(new TableMigration() { Version = 2, MigrationAction = MigrateStudiesV1ToV2 });
                info.Migrations.Add(new TableMigration() { Version = 3, MigrationAction = MigrateStudiesV2ToV3 });
                info.Migrations.Add(new TableMigration() { Version = 4, MigrationAction = MigrateStudiesV3ToV4 });

                _migrationInfoSet.Add(info);
            }
            
            // "projects" table, version 2.
            {
                var info = new TableMigrationInfo
                {
                    TableName = Names.ProjectsName, 
                    LatestVersion = Names.ProjectsLatestVersion,
                    CreateAction = CreateProjects,
                };
                
                info.Migrations.Add(new TableMigration() { Version = 2, MigrationAction = MigrateProjectsV1ToV2 });

                _migrationInfoSet.Add(info);
            }
            
            // "settings" table, version 2 (there's just the one migration to get to v2).
            {
                var info = new TableMigrationInfo
                {
                    TableName = Names.SettingsName,
                    LatestVersion = Names.SettingsLatestVersion,
                    CreateAction = CreateSettings,
                };
                
                info.Migrations.Add(new TableMigration() { Version = 2, MigrationAction = MigrateSettingsV1ToV2 });
                
                _migrationInfoSet.Add(info);
            }
        }

        #endregion

        #region CapiDal Methods (IDalMigrator interface)
        
        /// <summary>
        /// Creates a table with the schema of its latest version, so no migrations are needed
        /// afterwards. The schema_versions table has to be created before the others, because their
        /// create actions insert into it.
        /// </summary>
        public async Task CreateAsync(string tableName)
        {
            using (var connection = _dbPath.OpenDatabase())
            {
                // Names are compared with ordinal, case-sensitive equality, even though the
                // schema_versions table_name column is NOCASE.
                var migrationInfo = _migrationInfoSet.SingleOrDefault(t => t.TableName == tableName);
                if (migrationInfo == null)
                {
                    throw new InvalidOperationException(
                        "Unexpected table name " + tableName + " was passed to CreateAsync!");
                }

                // The create action runs outside any transaction here, so if its version insert
                // fails, the new table stays in place without a version row.
                await migrationInfo.CreateAction(connection).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Brings a table from currentVersion up to its latest version by running, in order, each
        /// registered migration above currentVersion. For example, studies at version 2 runs the
        /// version 3 and then the version 4 migration.
        /// </summary>
        public async Task UpdateAsync(string tableName, int currentVersion)
        {
            using (var connection = _dbPath.OpenDatabase())
            {
                var migrationInfo = _migrationInfoSet.SingleOrDefault(t => t.TableName == tableName);
                if (migrationInfo == null)
                {
                    throw new InvalidOperationException(
                        "Unexpected table name " + tableName + " was passed to UpdateAsync!");
                }
                // A version newer than this code knows is rejected rather than ignored, since no
                // migration could bring it back down.
                if (migrationInfo.LatestVersion < currentVersion)
                {
                    throw new InvalidOperationException(
                        $"Unexpected table version {currentVersion} was passed to {nameof(UpdateAsync)}!");
                }
                // Equal versions return before the Migrations check, so a table already at its
                // latest version never needs a migration list.
                if (currentVersion == migrationInfo.LatestVersion)
                {
                    // Table already created with the latest version, so no-op.
                    return;
                }
                // For studies, projects and settings the list cannot be null here, because the
                // constructor adds to it.
                if (migrationInfo.Migrations == null)
                {
                    throw new InvalidOperationException(
                        "The TableMigrationInfo for table " + migrationInfo.TableName + " does not have any migrations.");
                }
                
                // Sorting by Version makes the order of Add calls in the constructor irrelevant;
                // for projects at version 1 this selects only the version 2 entry.
                var migrations = (
                    from m in migrationInfo.Migrations
                    where m.Version > currentVersion
                    orderby m.Version
                    select m
                    ).ToList();
                
                // Each migration commits its own transaction and writes its own version row, so if
                // one fails, the earlier ones stay committed and schema_versions records the last
                // version reached. A later call with that version carries on from there.
                foreach (var migration in migrations)
                {
                    await migration.MigrationAction(connection).ConfigureAwait(false);
                }
            }
        }
        
        #endregion

        #region Create methods

        /// <summary>
        /// Creates only the version table; unlike the other create methods, it writes no
        /// schema_versions row for itself.
        /// </summary>
        private async Task CreateSchemaVersions(SQLiteConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    $"CREATE TABLE `schema_versions` (" +
                    $"`table_name` TEXT COLLATE NOCASE NOT NULL, " +
                    $"`schema_version` INTEGER NOT NULL, " +
                    $"PRIMARY KEY (`table_name`)" +
                    $");";

                await command.ExecuteNonQueryTrueAsync().ConfigureAwait(false);
            }
        }
        
        /// <summary>
        /// The column list matches the result of running all three studies migrations in turn, so a
        /// new table and an upgraded table have the same shape.
        /// </summary>
        private async Task CreateStudies(SQLiteConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    $"CREATE TABLE `studies` (" +
                    $"`id` TEXT COLLATE BINARY NOT NULL, " +
                    $"`project_link` TEXT COLLATE NOCASE NOT NULL, " +
                    $"`project_name` TEXT COLLATE NOCASE NOT NULL, " +
                    $"`study_server_path` TEXT COLLATE NOCASE NOT NULL, " +
                    $"`study_name` TEXT COLLATE NOCASE NOT NULL, " +
                    $"`last_sync` INTEGER NOT NULL, " +
                    $"`should_apply_changes` INTEGER NOT NULL, " +
                    $"`admin_username` TEXT COLLATE BINARY NULL, " +
                    $"`admin_password` TEXT COLLATE BINARY NULL, " +
                    $"`perl_files_version` TEXT COLLATE BINARY NULL, " +
                    $"PRIMARY KEY (`id`)" +
                    $");";
                
                await command.ExecuteNonQueryTrueAsync().ConfigureAwait(false);
            }
            
            // Insert the new version record into schema_versions:
            using (var command = connection.CreateCommand())
            {
                // The row is written with StudiesLatestVersion, so a new table is recorded at the
                // latest version and UpdateAsync later treats it as current. A second insert for
                // the same name fails on the table_name primary key.
                command.CommandText =
                    $"INSERT INTO `schema_versions` (`table_name`, `schema_version`) VALUES (@table_name, @schema_version);";

                command.Parameters.AddWithValue("@table_name", Names.StudiesName);
                command.Parameters.AddWithValue("@schema_version", Names.StudiesLatestVersion);

                await command.ExecuteNonQueryTrueAsync().ConfigureAwait(false);
            }
        }
        
        /// <summary>
        /// The same create-then-record pattern as CreateStudies; the column list equals the one
        /// MigrateProjectsV1ToV2 rebuilds, so both paths give one schema.
        /// </summary>
        private async Task CreateProjects(SQLiteConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    $"CREATE TABLE `projects` (" +
                    $"`link` TEXT COLLATE NOCASE NOT NULL, " +
                    $"`password` TEXT COLLATE BINARY, " +
                    $"`deleting` INTEGER NOT NULL, " +
                    $"PRIMARY KEY (`link`)" +
                    $");";
                
                await command.ExecuteNonQueryTrueAsync().ConfigureAwait(false);
            }
            
            // Insert the new version record into schema_versions:
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    $"INSERT INTO `schema_versions` (`table_name`, `schema_version`) VALUES (@table_name, @schema_version);";

                command.Parameters.AddWithValue("@table_name", Names.ProjectsName);
                command.Parameters.AddWithValue("@schema_version", Names.ProjectsLatestVersion);

                await command.ExecuteNonQueryTrueAsync().ConfigureAwait(false);
            }
        }
        
        /// <summary>
        /// The sync_timeout_minutes default of 1 matches the default that MigrateSettingsV1ToV2
        /// adds, so new and upgraded tables behave the same for rows inserted without that column.
        /// </summary>
        private async Task CreateSettings(SQLiteConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    $"CREATE TABLE `settings` (" +
                    $"`device_id` TEXT COLLATE BINARY NOT NULL, " +
                    $"`sync` INTEGER NOT NULL, " +
                    $"`network` INTEGER NOT NULL, " +
                    $"`sync_timeout_minutes` INTEGER NOT NULL DEFAULT 1, " +
                    $"PRIMARY KEY (`device_id`)" +
                    $");";
                
                await command.ExecuteNonQueryTrueAsync().ConfigureAwait(false);
            }
            
            // Insert the new version record into schema_versions:
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    $"INSERT INTO `schema_versions` (`table_name`, `schema_version`) VALUES (@table_name, @schema_version);";

                command.Parameters.AddWithValue("@table_name", Names.SettingsName);
                command.Parameters.AddWithValue("@schema_version", Names.SettingsLatestVersion);

                await command.ExecuteNonQueryTrueAsync().ConfigureAwait(false);
            }
        }
        
        #endregion

        #region Migrate methods

        /// <summary>
        /// Rebuilds studies with only six columns by copying them out to a temporary table,
        /// recreating studies and copying them back; any other columns of the old table are lost.
        /// The rebuild and the version update share one transaction.
        /// </summary>
        private async Task MigrateStudiesV1ToV2(SQLiteConnection connection)
        {
            using (var transaction = connection.BeginTransaction())
            {
                using (var command = connection.CreateCommand())
                {
                    // On DEV-9121 change, which was for v1.1.90 release, we decided to drop the
                    // server_ip and ras_port fields since the former may no longer be known (widely-used dynamic DNS
                    // hosted sites).
                    
                    // Table names are not qualified with `main.` here.
                    command.CommandText =
                        $"CREATE TEMPORARY TABLE `studies_backup`(" +
                        $"`id`, " +
                        $"`project_link`, " +
                        $"`project_name`, " +
                        $"`study_server_path`, " +
                        $"`study_name`, " +
                        $"`last_sync`);";
                    
                    // Columns are copied by position, so this select list must stay in the same
                    // order as the backup table's column list above.
                    command.CommandText +=
                        $"INSERT INTO `studies_backup` SELECT " +
                        $"`id`, " +
                        $"`project_link`, " +
                        $"`project_name`, " +
                        $"`study_server_path`, " +
                        $"`study_name`, " +
                        $"`last_sync` " +
                        $"FROM `studies`;";

                    // Dropping the original table is what removes the unwanted columns; the data
                    // is already held in the backup at this point.
                    command.CommandText += $"DROP TABLE `studies`;";

                    // Collations, NOT NULL and the primary key are declared again here, because
                    // the temporary backup table has untyped columns and keeps none of them.
                    command.CommandText +=
                        $"CREATE TABLE `studies` (" +
                        $"`id` TEXT COLLATE BINARY NOT NULL, " +
                        $"`project_link` TEXT COLLATE NOCASE NOT NULL, " +
                        $"`project_name` TEXT COLLATE NOCASE NOT NULL, " +
                        $"`study_server_path` TEXT COLLATE NOCASE NOT NULL, " +
                        $"`study_name` TEXT COLLATE NOCASE NOT NULL, " +
                        $"`last_sync` INTEGER NOT NULL, " +
                        $"PRIMARY KEY (`id`)" +
                        $");";
                    
                    // Rows come back in the same column order; a duplicate id or a NULL in a NOT
                    // NULL column would make this insert fail.
                    command.CommandText +=
                        $"INSERT INTO `studies` SELECT " +
                        $"`id`, " +
                        $"`project_link`, " +
                        $"`project_name`, " +
                        $"`study_server_path`, " +
                        $"`study_name`, " +
                        $"`last_sync` " +
                        $"FROM `studies_backup`;";

                    // The temporary table is dropped so a repeat of this rebuild on the same
                    // connection can create it again.
                    command.CommandText += $"DROP TABLE `studies_backup`;";

                    // All five statements go in one command text and run in this single call,
                    // separated by their semicolons.
                    await command.ExecuteNonQueryTrueAsync().ConfigureAwait(false);
                }
                
                // Update the schema_versions table to the latest version for the "studies" table:
                using (var command = connection.CreateCommand())
                {
                    // The version is written as a literal 2, not the latest constant, so a chain
                    // that stops later still records exactly how far it got.
                    command.CommandText =
                        $"UPDATE `schema_versions` SET `schema_version` = @schema_version WHERE `table_name` = @table_name;";
                    
                    command.Parameters.AddWithValue("@schema_version", 2);
                    command.Parameters.AddWithValue("@table_name", Names.StudiesName);

                    await command.ExecuteNonQueryTrueAsync().ConfigureAwait(false);
                }
                
                // The commit happens only after the data copy and the version row both succeed; an
                // exception first leaves the transaction uncommitted when it is disposed.
                transaction.Commit();
            }
        }
        
        /// <summary>
        /// Adds the should_apply_changes flag and sets the version row to 3 in one transaction.
        /// </summary>
        private async Task MigrateStudiesV2ToV3(SQLiteConnection connection)
        {
            using (var transaction = connection.BeginTransaction())
            {
                using (var command = connection.CreateCommand())
                {
                    // SQLite needs a non-null default to add a NOT NULL column, so existing rows
                    // get 0 and new rows get 0 when the column is omitted.
                    command.CommandText = "ALTER TABLE `studies` ADD COLUMN `should_apply_changes` INTEGER NOT NULL DEFAULT 0;";
                    await command.ExecuteNonQueryTrueAsync().ConfigureAwait(false);
                }
                
                // Update the schema_versions table to the latest version for the "studies" table:
                using (var command = connection.CreateCommand())
                {
                    command.CommandText =
                        $"UPDATE `schema_versions` SET `schema_version` = @schema_version WHERE `table_name` = @table_name;";
                    
                    command.Parameters.AddWithValue("@schema_version", 3);
                    command.Parameters.AddWithValue("@table_name", Names.StudiesName);

                    await command.ExecuteNonQueryTrueAsync().ConfigureAwait(false);
                }
                
                transaction.Commit();
            }
        }
        
        /// <summary>
        /// Adds three nullable columns, then fills them for every existing study from its files on
        /// disk, and records version 4, all in one transaction.
        /// </summary>
        private async Task MigrateStudiesV3ToV4(SQLiteConnection connection)
        {
            using (var transaction = connection.BeginTransaction())
            {
                using (var command = connection.CreateCommand())
                {
                    // One command is reused for all three ALTER statements by replacing
                    // CommandText before each run; nullable columns need no default.
                    command.CommandText = "ALTER TABLE `studies` ADD COLUMN `admin_username` TEXT COLLATE BINARY NULL;";
                    await command.ExecuteNonQueryTrueAsync().ConfigureAwait(false);

                    command.CommandText = "ALTER TABLE `studies` ADD COLUMN `admin_password` TEXT COLLATE BINARY NULL;";
                    await command.ExecuteNonQueryTrueAsync().ConfigureAwait(false);
                    
                    command.CommandText = "ALTER TABLE `studies` ADD COLUMN `perl_files_version` TEXT COLLATE BINARY NULL;";
                    await command.ExecuteNonQueryTrueAsync().ConfigureAwait(false);
                }

                // Update the values
                using (var command = connection.CreateCommand())
                {
                    // Values are collected in memory first so the reader is closed before the same
                    // command is reused for the updates below.
                    var studies = new List<(string Id, string AdminUsername, string AdminPassword, string PerlFilesVersion)>();
                    
                    // Only the id and the two names needed to find the study's folder are read.
                    command.CommandText = "SELECT `id`, `project_name`, `study_name` FROM `studies`;";
                    using (var reader = await command.ExecuteReaderTrueAsync().ConfigureAwait(false))
                    {
                        while (await reader.ReadTrueAsync().ConfigureAwait(false))
                        {
                            var studyId = reader.GetString(0);
                            var projectName = reader.GetString(1);
                            var studyName = reader.GetString(2);
                            
                            // For project "P" and study "S" this gives
                            // FilesDirectory\projects\P\S, and the files below resolve to
                            // cgi-bin\admin.pl and admin\S_config.cgi inside that folder.
                            var localPath = Path.Combine(_pathsProvider.FilesDirectory, "projects", projectName, studyName);

                            // We now might need the admin username and password to run the
                            // utility verification on normal.pl.
                            //
                            // NOTE that it's possible that the config file does not exist. If we can't obtain either
                            // the username or the password, we will accept that, and the usernamge and password will
                            // be nulled, thus forcing users to re-download to proceed with the usability check dialog.
                            //
                            // We won't fail on this issue, because v1.1.80 and older versions didn't prompt us for
                            // the username and password (even though v1.1.x newest versions could permit those
                            // versions to be run with an interstitial dialog by the following year).
                            var adminPerlPath = Path.Combine(localPath, "cgi-bin", "admin.pl");
                            // The result may be null; the conditional ToString in the tuple below
                            // then stores null in perl_files_version.
                            var perlFilesVersionObject = await StudyUtils.GetSurveyPerlFilesVersion(adminPerlPath);

                            // Both stay null unless the config file is found and read.
                            string studyAdminUsername = null;
                            string studyAdminPassword = null;
                            var studyConfigPath = Path.Combine(localPath, "admin", studyName + "_config.cgi");
                            // A missing config file is not an error; the study keeps null
                            // credentials and the loop carries on with the next study.
                            if (File.Exists(studyConfigPath))
                            {
                                var studyConfig = await StudyUtils.ReadStudyConfigFile(studyConfigPath).ConfigureAwait(false);
                                studyAdminUsername = studyConfig["admin_username"];
                                studyAdminPassword = studyConfig["admin_password"];
                            }
                            
                            // Each study is recorded, including one where nothing could be found,
                            // so every row gets an update below.
                            studies.Add((
                                Id: studyId,
                                AdminUsername: studyAdminUsername,
                                AdminPassword: studyAdminPassword,
                                PerlFilesVersion: perlFilesVersionObject?.ToString()
                            ));
                        }
                    }
                    
                    // Write data
                    command.CommandText = "UPDATE `studies` SET `admin_username` = @admin_username, `admin_password` = @admin_password, `perl_files_version` = @perl_files_version WHERE `id` = @id;";
                    
                    // Runs one parameterized UPDATE per study collected above; with no studies,
                    // the loop does nothing and only the version row changes.
                    foreach (var item in studies)
                    {
                        // The parameters must be cleared on each pass, since AddWithValue
                        // otherwise adds a second set of parameters with the same names to the
                        // reused command.
                        command.Parameters.Clear();
                        command.Parameters.AddWithValue("@admin_username", item.AdminUsername);
                        command.Parameters.AddWithValue("@admin_password", item.AdminPassword);
                        command.Parameters.AddWithValue("@perl_files_version", item.PerlFilesVersion);
                        command.Parameters.AddWithValue("@id", item.Id);
                        
                        await command.ExecuteNonQueryTrueAsync().ConfigureAwait(false);
                    }
                }
                
                // Update the schema_versions table to the latest version for the "studies" table:
                using (var command = connection.CreateCommand())
                {
                    command.CommandText =
                        $"UPDATE `schema_versions` SET `schema_version` = @schema_version WHERE `table_name` = @table_name;";
                    
                    // Written as a literal 4, matching this step's Version in the constructor.
                    command.Parameters.AddWithValue("@schema_version", 4);
                    command.Parameters.AddWithValue("@table_name", Names.StudiesName);

                    await command.ExecuteNonQueryTrueAsync().ConfigureAwait(false);
                }
                
                // A failure while reading files or updating a row leaves the new columns and
                // values uncommitted, and the table stays recorded at version 3.
                transaction.Commit();
            }
        }
        
        /// <summary>
        /// Rebuilds projects with only link, password and deleting, using the same backup, drop,
        /// recreate and copy-back steps as MigrateStudiesV1ToV2; any other columns are lost.
        /// </summary>
        private async Task MigrateProjectsV1ToV2(SQLiteConnection connection)
        {
            using (var transaction = connection.BeginTransaction())
            {
                // On DEV-9121 change, which was for v1.1.90 release, we decided to drop the
                // ras_password field because we were just typing noise in there given the sequence of v1.1.78-81
                // release builds during DEV-9121.
                using (var command = connection.CreateCommand())
                {
                    // The backup table's column order fixes the order the two position-based
                    // INSERT ... SELECT statements rely on.
                    command.CommandText =
                        $"CREATE TEMPORARY TABLE `projects_backup`(" +
                        $"`link`, " +
                        $"`password`, " +
                        $"`deleting`);";
                    
                    command.CommandText +=
                        $"INSERT INTO `projects_backup` SELECT " +
                        $"`link`, " +
                        $"`password`, " +
                        $"`deleting` " +
                        $"FROM `projects`;";

                    command.CommandText += $"DROP TABLE `projects`;";

                    // The definition must stay the same as the one in CreateProjects so upgraded
                    // and new databases match.
                    command.CommandText +=
                        $"CREATE TABLE `projects` (" +
                        $"`link` TEXT COLLATE NOCASE NOT NULL, " +
                        $"`password` TEXT COLLATE BINARY, " +
                        $"`deleting` INTEGER NOT NULL, " +
                        $"PRIMARY KEY (`link`)" +
                        $");";
                    
                    command.CommandText +=
                        $"INSERT INTO `projects` SELECT " +
                        $"`link`, " +
                        $"`password`, " +
                        $"`deleting` " +
                        $"FROM `projects_backup`;";

                    command.CommandText += $"DROP TABLE `projects_backup`;";
                    
                    // The whole rebuild runs in this one call; the version row below is updated
                    // only if it succeeds.
                    await command.ExecuteNonQueryTrueAsync().ConfigureAwait(false);
                }
                
                // Update the schema_versions table to the latest version for the "projects" table:
                using (var command = connection.CreateCommand())
                {
                    command.CommandText =
                        $"UPDATE `schema_versions` SET `schema_version` = @schema_version WHERE `table_name` = @table_name;";
                    
                    command.Parameters.AddWithValue("@schema_version", 2);
                    command.Parameters.AddWithValue("@table_name", Names.ProjectsName);

                    await command.ExecuteNonQueryTrueAsync().ConfigureAwait(false);
                }
                
                transaction.Commit();
            }
        }
        
        /// <summary>
        /// Adds the timeout column and sets the settings version row to 2 in one transaction.
        /// </summary>
        private async Task MigrateSettingsV1ToV2(SQLiteConnection connection)
        {
            using (var transaction = connection.BeginTransaction())
            {
                using (var command = connection.CreateCommand())
                {
                    // Existing settings rows get 1 as their timeout, the same default
                    // CreateSettings declares.
                    command.CommandText =
                        $"ALTER TABLE `settings` ADD COLUMN `sync_timeout_minutes` INTEGER NOT NULL DEFAULT 1;";
                    
                    await command.ExecuteNonQueryTrueAsync().ConfigureAwait(false);
                }
                
                // Update the schema_versions table to the latest version for the "settings" table:
                using (var command = connection.CreateCommand())
                {
                    command.CommandText =
                        $"UPDATE `schema_versions` SET `schema_version` = @schema_version WHERE `table_name` = @table_name;";
                    
                    command.Parameters.AddWithValue("@schema_version", 2);
                    command.Parameters.AddWithValue("@table_name", Names.SettingsName);

                    await command.ExecuteNonQueryTrueAsync().ConfigureAwait(false);
                }
                
                // The commit only runs after both the column add and the version update succeed,
                // so schema and version row change together.
                transaction.Commit();
            }
        }

        #endregion
    }
}
