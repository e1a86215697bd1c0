/*
 * Keeps the app's local SQLite store of studies, projects and device settings, and opens it on
 * first use rather than at construction. Every public data method first awaits Initialize. On the
 * first call, Initialize opens one shared connection. It then either creates the tables through
 * the migrator, for a missing or empty file, or reads the stored schema versions and asks the
 * migrator to upgrade each table. Saves for studies, projects and settings all run an UPDATE keyed
 * on the row's identity and fall back to an INSERT when that UPDATE does not change exactly one
 * row. Loaded studies gain a local folder path, respondent info when their own database file
 * exists, and localhost links.
 */
using BRASATEC.Desktop.Wpf.Capi.App.Extensions;
using BRASATEC.Desktop.Wpf.Capi.App.Interfaces;
using BRASATEC.Desktop.Wpf.Capi.App.Models.Domain;
using BRASATEC.Desktop.Wpf.Capi.App.Utils;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading.Tasks;



namespace BRASATEC.Desktop.Wpf.Capi.App.Storage;


[ExcludeFromCodeCoverage]
internal class CapiDal : ICapiDal, IDisposable
{

    /// <summary>
    /// Fills respondent info into a loaded study; LoadStudy calls it only when that study's admin
    /// SQLite file exists on disk.
    /// </summary>
    private readonly IStudyDal _studyDal;
    /// <summary>
    /// Creates or upgrades tables by name; used only from CreateTables and UpdateTables during
    /// Initialize.
    /// </summary>
    private readonly IDalMigrator _dalMigrator;
    /// <summary>
    /// Fixed file name under the provider's database directory, worked out once in the constructor.
    /// </summary>
    private readonly string _dbPath;

    /// <summary>
    /// One connection shared by every command; null until the first Initialize and replaced
    /// whenever initialization is attempted again.
    /// </summary>
    private SQLiteConnection _connection;
    /// <summary>
    /// Set by Dispose and checked first in Initialize, so every data call after disposal throws
    /// instead of using the connection.
    /// </summary>
    private bool _isDisposed;
    /// <summary>
    /// Set only after create or upgrade completes, so a failure leaves it false and the next data
    /// call redoes the whole initialization.
    /// </summary>
    private bool _isInitialized;


    /// <summary>
    /// Only stores dependencies and computes the database path; no file is touched and no
    /// connection is opened until the first data call.
    /// </summary>
    public CapiDal(IStudyDal studyDal, IDalMigrator dalMigrator, IProvidePaths pathsProvider)
    {
        _studyDal = studyDal;
        _dalMigrator = dalMigrator;

        _dbPath = Path.Combine(pathsProvider.DatabaseDirectory, "capi_desktop.sqlite");
    }

    #region Study methods

    /// <summary>
    /// Returns null when no row has this id; SingleRow tells the provider that at most one row is
    /// expected.
    /// </summary>
    public async Task<Study> GetStudyAsync(string studyId, IContext context)
    {
        await Initialize().ConfigureAwait(false);

        Study study = null;

        using (var command = _connection.CreateCommand())
        {
            command.CommandText = @"
                SELECT `id`, `project_link`, `project_name`, `study_server_path`, `study_name`, `last_sync`, `should_apply_changes`, `admin_username`, `admin_password`, `perl_files_version`
                FROM `studies` WHERE id = @id;";

            command.Parameters.AddWithValue("@id", studyId);

            using (var reader = await command.ExecuteReaderTrueAsync(System.Data.CommandBehavior.SingleRow).ConfigureAwait(false))
            {
                if (await reader.ReadTrueAsync().ConfigureAwait(false))
                {
                    study = await LoadStudy(reader, context).ConfigureAwait(false);
                }
            }
        }

        return study;
    }

    /// <summary>
    /// Returns every stored study in whatever order SQLite yields, since the query has no ORDER BY;
    /// an empty table gives an empty list, not null.
    /// </summary>
    public async Task<IEnumerable<Study>> GetStudiesAsync(IContext context)
    {
        await Initialize().ConfigureAwait(false);

        List<Study> results = new();

        using (var command = _connection.CreateCommand())
        {
            command.CommandText = @"
                SELECT `id`, `project_link`, `project_name`, `study_server_path`, `study_name`, `last_sync`, `should_apply_changes`, `admin_username`, `admin_password`, `perl_files_version`
                FROM `studies`;";

            using (var reader = await command.ExecuteReaderTrueAsync(System.Data.CommandBehavior.Default).ConfigureAwait(false))
            {
                while (await reader.ReadTrueAsync().ConfigureAwait(false))
                {
                    results.Add(await LoadStudy(reader, context).ConfigureAwait(false));
                }
            }
        }
        return results;
    }

    /// <summary>
    /// Same mapping as GetStudiesAsync, filtered on an exact project link match; no match gives an
    /// empty list.
    /// </summary>
    public async Task<IEnumerable<Study>> GetStudiesFromProjectAsync(string projectLink, IContext context)
    {
        await Initialize().ConfigureAwait(false);

        List<Study> results = new();

        using (var command = _connection.CreateCommand())
        {
            command.CommandText = @"
                SELECT `id`, `project_link`, `project_name`, `study_server_path`, `study_name`, `last_sync`, `should_apply_changes`, `admin_username`, `admin_password`, `perl_files_version`
                FROM `studies` WHERE `project_link` = @project_link;";
            command.Parameters.AddWithValue("@project_link", projectLink);

            using (var reader = await command.ExecuteReaderTrueAsync(System.Data.CommandBehavior.Default).ConfigureAwait(false))
            {
                while (await reader.ReadTrueAsync().ConfigureAwait(false))
                {
                    results.Add(await LoadStudy(reader, context).ConfigureAwait(false));
                }
            }
        }
        return results;
    }

    /// <summary>
    /// Maps one row from any of the three study queries, so the column order in those SELECTs must
    /// match the ordinals used here. Columns 0 to 6 are read without null checks, so a NULL in any
    /// of them throws; only username, password and version are optional.
    /// </summary>
    private async Task<Study> LoadStudy(SQLiteDataReader reader, IContext context)
    {
        var result = new Study();
        result.Id = reader.GetString(0);
        result.ProjectLink = reader.GetString(1);
        result.ProjectName = reader.GetString(2);
        result.StudyServerPath = reader.GetString(3);
        result.StudyName = reader.GetString(4);
        result.LastSync = reader.GetInt64(5);
        result.ShouldApplyChanges = reader.GetBoolean(6);

        if (!reader.IsDBNull(7))
        {
            result.AdminUsername = reader.GetString(7);
        }

        if (!reader.IsDBNull(8))
        {
            result.AdminPassword = reader.GetString(8);
        }

        if (!reader.IsDBNull(9))
        {
            // The stored text must parse as a Version: "1.2" gives major 1 and minor 2, while text
            // such as "abc" makes the constructor throw and fails the whole read.
            result.SurveyPerlFilesVersion = new Version(reader.GetString(9));
        }

        // The local path is derived, not stored: with FilesDirectory C:\data, project P1 and study
        // S1 it becomes C:\data\projects\P1\S1.
        result.LocalPath = Path.Combine(context.PathsProvider.FilesDirectory, "projects", result.ProjectName, result.StudyName);

        // For the same example this is C:\data\projects\P1\S1\admin\S1.sqlite; a study whose files
        // are not present yet loads without respondent info.
        var sqlitePath = Path.Combine(result.LocalPath, "admin", result.StudyName + ".sqlite");

        if (File.Exists(sqlitePath))
        {
            await _studyDal.SetStudyRespondentInfoAsync(result).ConfigureAwait(false);
        }

        // Project and study names are escaped, so a project named My Project appears as
        // My%20Project in the URL. The port is read while loading, so these links carry the port
        // current at load time.
        result.LocalLaunchSurveyLink = $"http://localhost:{PortSingleton.Port}/{Uri.EscapeDataString(result.ProjectName)}/{Uri.EscapeDataString(result.StudyName)}/cgi-bin/ciwweb.pl?hid_studyname={Uri.EscapeDataString(result.StudyName)}&hid_pagenum=0&hid_javascript=1";
        result.LocalAdminLink = $"http://localhost:{PortSingleton.Port}/{Uri.EscapeDataString(result.ProjectName)}/{Uri.EscapeDataString(result.StudyName)}/cgi-bin/admin.pl";

        return result;
    }

    /// <summary>
    /// Update first by id; when no row changed, the same values are inserted as a new row.
    /// Parameters are bound by name, so the order of the AddWithValue calls does not matter.
    /// </summary>
    public async Task SaveStudyAsync(Study study)
    {
        await Initialize().ConfigureAwait(false);

        int rowCount = 0;

        using (var command = _connection.CreateCommand())
        {
            command.CommandText = @"
                UPDATE `studies`
                SET `project_link` = @project_link,
                    `project_name` = @project_name,
                    `study_server_path` = @study_server_path, 
                    `study_name` = @study_name,
                    `last_sync` = @last_sync,
                    `should_apply_changes` = @should_apply_changes,
                    `admin_username` = @admin_username,
                    `admin_password` = @admin_password,
                    `perl_files_version` = @perl_files_version
                WHERE `id` = @id;";

            command.Parameters.AddWithValue("@project_link", study.ProjectLink);
            command.Parameters.AddWithValue("@project_name", study.ProjectName);
            command.Parameters.AddWithValue("@study_server_path", study.StudyServerPath);
            command.Parameters.AddWithValue("@study_name", study.StudyName);
            command.Parameters.AddWithValue("@last_sync", study.LastSync);
            command.Parameters.AddWithValue("@should_apply_changes", study.ShouldApplyChanges);
            command.Parameters.AddWithValue("@admin_username", study.AdminUsername);
            command.Parameters.AddWithValue("@admin_password", study.AdminPassword);
            // Stored as text so LoadStudy can parse it back; the null-conditional leaves the value
            // null when the study has no version.
            command.Parameters.AddWithValue("@perl_files_version", study.SurveyPerlFilesVersion?.ToString());
            command.Parameters.AddWithValue("@id", study.Id);

            rowCount = await command.ExecuteNonQueryTrueAsync().ConfigureAwait(false);
        }

        // A count of 0 means no row with this id exists yet, which is the normal first save of a
        // study.
        if (rowCount != 1)
        {
            using (var command = _connection.CreateCommand())
            {
                command.CommandText = @"
                    INSERT INTO `studies` (`id`, `project_link`, `project_name`, `study_server_path`, `study_name`, `last_sync`, `should_apply_changes`, `admin_username`, `admin_password`, `perl_files_version`)
                    VALUES (@id, @project_link, @project_name, @study_server_path, @study_name, @last_sync, @should_apply_changes, @admin_username, @admin_password, @perl_files_version);";

                command.Parameters.AddWithValue("@id", study.Id);
                command.Parameters.AddWithValue("@project_link", study.ProjectLink);
                command.Parameters.AddWithValue("@project_name", study.ProjectName);
                command.Parameters.AddWithValue("@study_server_path", study.StudyServerPath);
                command.Parameters.AddWithValue("@study_name", study.StudyName);
                command.Parameters.AddWithValue("@last_sync", study.LastSync);
                command.Parameters.AddWithValue("@should_apply_changes", study.ShouldApplyChanges);
                command.Parameters.AddWithValue("@admin_username", study.AdminUsername);
                command.Parameters.AddWithValue("@admin_password", study.AdminPassword);
                command.Parameters.AddWithValue("@perl_files_version", study.SurveyPerlFilesVersion?.ToString());

                await command.ExecuteNonQueryTrueAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// An unknown id deletes nothing and raises no error; only the database row goes, and the
    /// study's folder on disk is not touched here.
    /// </summary>
    public async Task DeleteStudyAsync(string studyId)
    {
        await Initialize().ConfigureAwait(false);

        using (var command = _connection.CreateCommand())
        {
            command.CommandText = @"
                DELETE FROM `studies`
                WHERE id = @id;";

            command.Parameters.AddWithValue("@id", studyId);

            await command.ExecuteNonQueryTrueAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Convert.ToInt32 turns the scalar that COUNT(*) returns into an int; no matching studies
    /// gives 0.
    /// </summary>
    public async Task<int> GetStudyCountForProjectLink(string projectLink)
    {
        await Initialize().ConfigureAwait(false);

        using (var command = _connection.CreateCommand())
        {
            command.CommandText = @"
                SELECT COUNT(*)
                FROM `studies` WHERE `project_link` = @project_link;";
            command.Parameters.AddWithValue("@project_link", projectLink);

            return Convert.ToInt32(await command.ExecuteScalarTrueAsync().ConfigureAwait(false));
        }
    }

    #endregion Study methods

    #region Project Methods

    /// <summary>
    /// Returns null for an unknown link.
    /// </summary>
    public async Task<Project> GetProjectAsync(string projectLink)
    {
        await Initialize().ConfigureAwait(false);

        Project result = null;

        using (var command = _connection.CreateCommand())
        {
            command.CommandText = @"
                SELECT `link`, `password`, `deleting`
                FROM `projects` WHERE link = @link;";
            command.Parameters.AddWithValue("@link", projectLink);

            using (var reader = await command.ExecuteReaderTrueAsync(System.Data.CommandBehavior.SingleRow).ConfigureAwait(false))
            {
                if (await reader.ReadTrueAsync().ConfigureAwait(false))
                {
                    result = LoadProject(reader);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Unlike the study lists, projects come back sorted by link.
    /// </summary>
    public async Task<IEnumerable<Project>> GetProjectsAsync()
    {
        await Initialize().ConfigureAwait(false);

        List<Project> results = new();

        using (var command = _connection.CreateCommand())
        {
            command.CommandText = @"
                SELECT `link`, `password`, `deleting`
                FROM `projects` ORDER BY `link`;";

            using (var reader = await command.ExecuteReaderTrueAsync().ConfigureAwait(false))
            {
                while (await reader.ReadTrueAsync().ConfigureAwait(false))
                {
                    results.Add(LoadProject(reader));
                }
            }
        }
        return results;
    }

    /// <summary>
    /// Ordinals match the SELECTs in GetProjectAsync and GetProjectsAsync. Only the password may be
    /// NULL; a NULL in link or deleting throws.
    /// </summary>
    public Project LoadProject(SQLiteDataReader reader)
    {
        var result = new Project();
        result.Link = reader.GetString(0);

        if (!reader.IsDBNull(1))
        {
            result.Password = reader.GetString(1);
        }

        result.Deleting = reader.GetBoolean(2);

        return result;

    }

    /// <summary>
    /// Same update-then-insert pattern as SaveStudyAsync, keyed on the project link; an existing
    /// row keeps its link and only password and deleting change.
    /// </summary>
    public async Task SaveProjectAsync(Project project)
    {
        await Initialize().ConfigureAwait(false);

        int rowCount = 0;

        using (var command = _connection.CreateCommand())
        {
            command.CommandText = @"
                UPDATE `projects`
                SET `password` = @password, `deleting` = @deleting
                WHERE `link` = @link;";

            command.Parameters.AddWithValue("@password", project.Password);
            command.Parameters.AddWithValue("@deleting", project.Deleting);
            command.Parameters.AddWithValue("@link", project.Link);

            rowCount = await command.ExecuteNonQueryTrueAsync().ConfigureAwait(false);
        }

        if (rowCount != 1)
        {
            using (var command = _connection.CreateCommand())
            {
                command.CommandText = @"
                    INSERT INTO `projects` (`link`, `password`, `deleting`)
                    VALUES (@link, @password, @deleting);";

                command.Parameters.AddWithValue("@link", project.Link);
                command.Parameters.AddWithValue("@password", project.Password);
                command.Parameters.AddWithValue("@deleting", project.Deleting);

                await command.ExecuteNonQueryTrueAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// An unknown link deletes nothing and raises no error.
    /// </summary>
    public async Task DeleteProjectAsync(string projectLink)
    {
        await Initialize().ConfigureAwait(false);

        using (var command = _connection.CreateCommand())
        {
            command.CommandText = @"
                DELETE FROM `projects`
                WHERE `link` = @link;";

            command.Parameters.AddWithValue("@link", projectLink);

            await command.ExecuteNonQueryTrueAsync().ConfigureAwait(false);
        }
    }


    #endregion Project Methods

    /// <summary>
    /// Reads the first settings row with no filter. When the table is empty, a new Settings with
    /// its default values is saved and returned, so callers never receive null.
    /// </summary>
    public async Task<Settings> ReadSettingsAsync()
    {
        await Initialize().ConfigureAwait(false);

        Settings settings = null;

        using (var command = _connection.CreateCommand())
        {
            command.CommandText = @"SELECT `device_id`, `sync`, `network`, `sync_timeout_minutes` FROM settings;";

            using (var reader = await command.ExecuteReaderTrueAsync(System.Data.CommandBehavior.SingleRow).ConfigureAwait(false))
            {

                if (await reader.ReadTrueAsync().ConfigureAwait(false))
                {
                    settings = new Settings
                    {
                        DeviceId = reader.GetString(0),
                        SyncIsEnabled = reader.GetBoolean(1),
                        NetworkConnection = (NetworkConnection)reader.GetInt32(2),
                        SyncTimeoutMinutes = reader.GetInt32(3)

                    };

                }
            }
        }

        if (settings == null)
        {
            settings = new Settings();
            await SaveSettingsAsync(settings).ConfigureAwait(false);
        }

        return settings;
    }

    /// <summary>
    /// Keyed on device_id: an existing row keeps its id and gets the other three values, otherwise
    /// a full row is inserted.
    /// </summary>
    public async Task SaveSettingsAsync(Settings settings)
    {
        await Initialize().ConfigureAwait(false);

        int rowCount;

        using (var command = _connection.CreateCommand())
        {
            command.CommandText = @"
                UPDATE `settings`
                SET `sync` = @sync, `network` = @network, `sync_timeout_minutes` = @sync_timeout_minutes
                WHERE `device_id` = @device_id;
            ";
            command.Parameters.AddWithValue("@sync", settings.SyncIsEnabled);
            command.Parameters.AddWithValue("@network", (int)settings.NetworkConnection);
            command.Parameters.AddWithValue("@device_id", settings.DeviceId);
            command.Parameters.AddWithValue("@sync_timeout_minutes", settings.SyncTimeoutMinutes);

            rowCount = await command.ExecuteNonQueryTrueAsync().ConfigureAwait(false);
        }

        if (rowCount != 1)
        {
            using (var command = _connection.CreateCommand())
            {
                command.CommandText = @"
                    INSERT INTO `settings` (`device_id`, `sync`, `network`, `sync_timeout_minutes`)
                    VALUES (@device_id, @sync, @network, @sync_timeout_minutes);";

                command.Parameters.AddWithValue("@device_id", settings.DeviceId);
                command.Parameters.AddWithValue("@sync", settings.SyncIsEnabled);
                command.Parameters.AddWithValue("@network", (int)settings.NetworkConnection);
                command.Parameters.AddWithValue("@sync_timeout_minutes", settings.SyncTimeoutMinutes);

                await command.ExecuteNonQueryTrueAsync().ConfigureAwait(false);
            }
        }

    }

    /// <summary>
    /// Marks the object as disposed so later data calls throw from Initialize; the null check
    /// covers disposal before any data call ever opened a connection.
    /// </summary>
    public void Dispose()
    {
        _connection?.Dispose();
        _isDisposed = true;
    }


    /// <summary>
    /// Runs at the start of every public data method; after the first success it does nothing
    /// except the disposed check.
    /// </summary>
    private async Task Initialize()
    {
        // This method is called for all APIs, so check that the iniatiliazation has not already been called
        if (_isDisposed)
        {
            throw new ObjectDisposedException(nameof(_connection), "Attempting to access a disposed SQLite database connection!");
        }

        if (!_isInitialized)
        {
            var dbFile = new FileInfo(_dbPath);
            // A zero-length file counts as missing, so an empty file gets the full schema instead
            // of an upgrade that would try to read schema versions it does not have.
            var dbExists = dbFile.Exists && dbFile.Length > 0;

            // The connection is opened before the create or upgrade step because both run their
            // commands through it. One left by an earlier failed attempt is closed first.
            _connection?.Dispose();
            _connection = _dbPath.OpenDatabase();

            if (dbExists)
            {
                // An existing file goes through the upgrade path, which needs a stored version for
                // each of the three data tables.
                await UpdateTables().ConfigureAwait(false);
            }
            else
            {
                await CreateTables().ConfigureAwait(false);
            }

            // Only reached when create or upgrade returns without throwing.
            _isInitialized = true;
        }
    }

    /// <summary>
    /// Creates the schema versions table first, then the studies, projects and settings tables, in
    /// that order.
    /// </summary>
    private async Task CreateTables()
    {
        await _dalMigrator.CreateAsync(Names.SchemaVersionsName).ConfigureAwait(false);
        await _dalMigrator.CreateAsync(Names.StudiesName).ConfigureAwait(false);
        await _dalMigrator.CreateAsync(Names.ProjectsName).ConfigureAwait(false);
        await _dalMigrator.CreateAsync(Names.SettingsName).ConfigureAwait(false);
    }

    /// <summary>
    /// Collects the stored version of each data table, then hands each one to the migrator. For
    /// example, stored rows studies=3, projects=1 and settings=2 lead to UpdateAsync calls with 3,
    /// 1 and 2. Upgrading starts only after all three versions are found.
    /// </summary>
    private async Task UpdateTables()
    {
        int studiesVersion = 0;
        int projectsVersion = 0;
        int settingsVersion = 0;

        using (var command = _connection.CreateCommand())
        {
            command.CommandText = @"SELECT `table_name`, `schema_version` FROM `schema_versions`;";

            using (var reader = await command.ExecuteReaderTrueAsync().ConfigureAwait(false))
            {
                while (await reader.ReadTrueAsync().ConfigureAwait(false))
                {
                    var tableName = reader.GetString(0);

                    switch (tableName)
                    {
                        case Names.StudiesName:
                            studiesVersion = reader.GetInt32(1);
                            break;
                        case Names.ProjectsName:
                            projectsVersion = reader.GetInt32(1);
                            break;
                        case Names.SettingsName:
                            settingsVersion = reader.GetInt32(1);
                            break;
                        default:
                            // Only the three data table names are accepted; any other name in the
                            // schema versions table stops initialization.
                            throw new InvalidOperationException($"Unexpected table name {tableName} returned when reading schema version!");
                    }
                }
            }
        }

        // 0 is both the starting value and the result when no row was found, so a missing row and
        // a stored version of 0 both throw here.
        if (studiesVersion == 0)
        {
            throw new InvalidOperationException("'studies' schema version not stored in database!");
        }
        if (projectsVersion == 0)
        {
            throw new InvalidOperationException("'projects' schema version not stored in database!");
        }
        if (settingsVersion == 0)
        {
            throw new InvalidOperationException("'settings' schema version not stored in database!");
        }

        await _dalMigrator.UpdateAsync(Names.StudiesName, studiesVersion).ConfigureAwait(false);
        await _dalMigrator.UpdateAsync(Names.ProjectsName, projectsVersion).ConfigureAwait(false);
        await _dalMigrator.UpdateAsync(Names.SettingsName, settingsVersion).ConfigureAwait(false);
    }
}
