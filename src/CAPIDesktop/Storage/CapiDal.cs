/*
 * Stores studies, projects and device settings in one local SQLite file and turns its rows into
 * domain objects. Each public method first awaits Initialize. On the first call that succeeds,
 * Initialize opens the shared connection. It then either has the migrator create the schema or,
 * for an existing non-empty file, reads the stored schema versions and asks the migrator to update
 * each table. Saves are upserts: an UPDATE keyed on the row's identifier runs first, and an INSERT
 * follows when it did not change exactly one row. Each study read is then given a local folder
 * path, optional respondent info and two localhost links.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Threading.Tasks;
using CAPIDesktop.Extensions;
using CAPIDesktop.Interfaces;
using CAPIDesktop.Models.Domain;

namespace CAPIDesktop.Storage {
  /// <summary>
  /// Holds one connection for its whole lifetime. After Dispose, every public method throws
  /// ObjectDisposedException through Initialize.
  /// </summary>
  public class CapiDal : ICapiDal, IDisposable {
    private readonly IStudyDal studyDal;
    private readonly IDalMigrator dalMigrator;
    /// <summary>
    /// A fixed file name inside the paths provider's database directory. Initialize checks its size
    /// to choose between creating and updating the schema.
    /// </summary>
    private readonly string dbPath;

    /// <summary>
    /// Opened lazily by Initialize and shared by every command; it stays null until the first call.
    /// </summary>
    private SQLiteConnection connection;
    
    private bool isDisposed;
    /// <summary>
    /// Set only after the create or update step finishes, so a failed attempt is retried on the
    /// next call.
    /// </summary>
    private bool isInitialized;

    public CapiDal(IStudyDal studyDal, IDalMigrator dalMigrator, IProvidePaths pathsProvider) {
      this.studyDal = studyDal;
      this.dalMigrator = dalMigrator;
      dbPath = Path.Combine(pathsProvider.DatabaseDirectory, "capi_desktop.sqlite");
    }

    /// <summary>
    /// Returns null when no row has this id. SingleRow limits the reader to the first match.
    /// </summary>
    public async Task<Study> GetStudyAsync(string studyId, IContext context) {
      await Initialize().ConfigureAwait(false);

      Study result = null;
      using (var command = connection.CreateCommand()) {
        command.CommandText = "SELECT `id`, `project_link`, `project_name`, `study_server_path`, `study_name`, `last_sync`, `should_apply_changes`, `admin_username`, `admin_password`, `perl_files_version` FROM `studies` WHERE id = @id;";
        command.Parameters.AddWithValue("@id", studyId);
        using (var reader = await command.ExecuteReaderTrueAsync(CommandBehavior.SingleRow).ConfigureAwait(false)) {
          if (await reader.ReadTrueAsync().ConfigureAwait(false)) {
            result = await LoadStudy(reader, context).ConfigureAwait(false);
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Returns every study row in whatever order SQLite yields them, since there is no ORDER BY. An
    /// empty table gives an empty list, not null.
    /// </summary>
    public async Task<IEnumerable<Study>> GetStudiesAsync(IContext context) {
      await Initialize().ConfigureAwait(false);

      var results = new List<Study>();
      using (var command = connection.CreateCommand()) {
        command.CommandText = "SELECT `id`, `project_link`, `project_name`, `study_server_path`, `study_name`, `last_sync`, `should_apply_changes`, `admin_username`, `admin_password`, `perl_files_version` FROM `studies`;";
        using (var reader = await command.ExecuteReaderTrueAsync().ConfigureAwait(false)) {
          while (await reader.ReadTrueAsync().ConfigureAwait(false)) {
            results.Add(await LoadStudy(reader, context).ConfigureAwait(false));
          }
        }
      }
      return results;
    }

    /// <summary>
    /// Uses the same mapping as GetStudiesAsync, limited to rows whose project_link matches
    /// exactly.
    /// </summary>
    public async Task<IEnumerable<Study>> GetStudiesFromProjectAsync(string projectLink, IContext context) {
      await Initialize().ConfigureAwait(false);

      var results = new List<Study>();
      using (var command = connection.CreateCommand()) {
        command.CommandText = "SELECT `id`, `project_link`, `project_name`, `study_server_path`, `study_name`, `last_sync`, `should_apply_changes`, `admin_username`, `admin_password`, `perl_files_version` FROM `studies` WHERE `project_link` = @project_link;";
        command.Parameters.AddWithValue("@project_link", projectLink);

        using (var reader = await command.ExecuteReaderTrueAsync().ConfigureAwait(false)) {
          while (await reader.ReadTrueAsync().ConfigureAwait(false)) {
            results.Add(await LoadStudy(reader, context).ConfigureAwait(false));
          }
        }
      }
      return results;
    }

    /// <summary>
    /// Expects the reader to sit on a row laid out like the ten-column SELECT used by the study
    /// queries. Columns 0 to 6 are read without null checks, while columns 7 to 9 are left unset
    /// when NULL.
    /// </summary>
    private async Task<Study> LoadStudy(SQLiteDataReader reader, IContext context) {
      var study = new Study {
          Id = reader.GetString(0),
          ProjectLink = reader.GetString(1),
          ProjectName = reader.GetString(2),
          StudyServerPath = reader.GetString(3),
          StudyName = reader.GetString(4),
          LastSync = reader.GetInt64(5),
          ShouldApplyChanges = reader.GetBoolean(6)
      };
      
      if(!reader.IsDBNull(7)) study.AdminUsername = reader.GetString(7);
      if(!reader.IsDBNull(8)) study.AdminPassword = reader.GetString(8);
      // perl_files_version holds the text written by Version.ToString in SaveStudyAsync. For
      // example, "1.2.3" parses back to major 1, minor 2, build 3.
      if(!reader.IsDBNull(9)) study.SurveyPerlFilesVersion = new Version(reader.GetString(9));
      // Built from the context's paths provider, not the constructor's. For example, project Demo
      // and study S1 give FilesDirectory/projects/Demo/S1.
      study.LocalPath = Path.Combine(context.PathsProvider.FilesDirectory, "projects", study.ProjectName, study.StudyName);
      // Respondent info is loaded only when admin/<StudyName>.sqlite exists under that folder.
      // Without the file, the study is still returned with the fields set above.
      if (File.Exists(Path.Combine(study.LocalPath, "admin", study.StudyName + ".sqlite"))) {
        await studyDal.SetStudyRespondentInfoAsync(study).ConfigureAwait(false);
      }
      // Project and study names go through Uri.EscapeDataString so that spaces or slashes stay
      // inside one path segment; for example, "My Study" becomes My%20Study. The study name is
      // used again as the hid_studyname query value.
      study.LocalLaunchSurveyLink = string.Format("http://localhost:{0}/{1}/{2}/cgi-bin/ciwweb.pl?hid_studyname={3}&hid_pagenum=0&hid_javascript=1", 
        Utils.PortSingleton.Port, Uri.EscapeDataString(study.ProjectName), Uri.EscapeDataString(study.StudyName), Uri.EscapeDataString(study.StudyName));
      study.LocalAdminLink = string.Format("http://localhost:{0}/{1}/{2}/cgi-bin/admin.pl",
        Utils.PortSingleton.Port, Uri.EscapeDataString(study.ProjectName), Uri.EscapeDataString(study.StudyName));
      return study;
    }

    /// <summary>
    /// Upsert keyed on Id. Any result other than exactly one updated row, including zero for a new
    /// id, leads to the INSERT with the same values.
    /// </summary>
    public async Task SaveStudyAsync(Study study) {
      await Initialize().ConfigureAwait(false);
      
      Int32 rows = 0;
      using (var command = connection.CreateCommand()) {
        command.CommandText = "UPDATE `studies` SET `project_link` = @project_link, `project_name` = @project_name, `study_server_path` = @study_server_path, `study_name` = @study_name, `last_sync` = @last_sync, `should_apply_changes` = @should_apply_changes, `admin_username` = @admin_username, `admin_password` = @admin_password, `perl_files_version` = @perl_files_version WHERE `id` = @id;";
        command.Parameters.AddWithValue("@project_link", study.ProjectLink);
        command.Parameters.AddWithValue("@project_name", study.ProjectName);
        command.Parameters.AddWithValue("@study_server_path", study.StudyServerPath);
        command.Parameters.AddWithValue("@study_name", study.StudyName);
        command.Parameters.AddWithValue("@last_sync", study.LastSync);
        command.Parameters.AddWithValue("@should_apply_changes", study.ShouldApplyChanges);
        command.Parameters.AddWithValue("@admin_username", study.AdminUsername);
        command.Parameters.AddWithValue("@admin_password", study.AdminPassword);
        // Saved as text so that LoadStudy can rebuild the Version. When no version is set, null is
        // bound instead.
        command.Parameters.AddWithValue("@perl_files_version", study.SurveyPerlFilesVersion?.ToString());
        command.Parameters.AddWithValue("@id", study.Id);
        rows = await command.ExecuteNonQueryTrueAsync().ConfigureAwait(false);
      }
      // Zero means no studies row has this Id yet.
      if (rows != 1) {
        using (var command = connection.CreateCommand()) {
          command.CommandText = "INSERT INTO `studies` (`id`, `project_link`, `project_name`, `study_server_path`, `study_name`, `last_sync`, `should_apply_changes`, `admin_username`, `admin_password`, `perl_files_version`) VALUES (@id, @project_link, @project_name, @study_server_path, @study_name, @last_sync, @should_apply_changes, @admin_username, @admin_password, @perl_files_version);";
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
    /// Removes only the studies row; this method does not touch files under the study's local path.
    /// </summary>
    public async Task DeleteStudyAsync(string studyId) {
      await Initialize().ConfigureAwait(false);

      using (var command = connection.CreateCommand()) {
        command.CommandText = "DELETE FROM `studies` WHERE id = @id;";
        command.Parameters.AddWithValue("@id", studyId);
        await command.ExecuteNonQueryTrueAsync().ConfigureAwait(false);
      }
    }

    /// <summary>
    /// COUNT(*) always returns exactly one row, even when nothing matches. Convert.ToInt32 narrows
    /// the count SQLite returns to int.
    /// </summary>
    public async Task<int> GetStudyCountForProjectLink(string projectLink) {
      await Initialize().ConfigureAwait(false);

      using (var command = connection.CreateCommand()) {
        command.CommandText = "SELECT COUNT(*) FROM `studies` WHERE `project_link` = @project_link;";
        command.Parameters.AddWithValue("@project_link", projectLink);
        var val = await command.ExecuteScalarTrueAsync().ConfigureAwait(false);
        return Convert.ToInt32(val);
      }
    }

    /// <summary>
    /// Returns null when no project has this link.
    /// </summary>
    public async Task<Project> GetProjectAsync(string projectLink) {
      await Initialize().ConfigureAwait(false);
      
      Project result = null;
      using (var command = connection.CreateCommand()) {
        command.CommandText = "SELECT `link`, `password`, `deleting` FROM `projects` WHERE link = @link;";
        command.Parameters.AddWithValue("@link", projectLink);

        using (var reader = await command.ExecuteReaderTrueAsync(CommandBehavior.SingleRow).ConfigureAwait(false)) {
          if (await reader.ReadTrueAsync().ConfigureAwait(false)) {
            result = LoadProject(reader);
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Ordered by link, so callers get the same sequence for the same data.
    /// </summary>
    public async Task<IEnumerable<Project>> GetProjectsAsync() {
      await Initialize().ConfigureAwait(false);

      var results = new List<Project>();
      using (var command = connection.CreateCommand()) {
        command.CommandText = "SELECT `link`, `password`, `deleting` FROM `projects` ORDER BY `link`;";

        using (var reader = await command.ExecuteReaderTrueAsync().ConfigureAwait(false)) {
          while (await reader.ReadTrueAsync().ConfigureAwait(false)) {
            results.Add(LoadProject(reader));
          }
        }
      }
      return results;
    }

    /// <summary>
    /// Expects the column order link, password, deleting used by the project queries. Only password
    /// may be NULL.
    /// </summary>
    public Project LoadProject(SQLiteDataReader reader) {
      var project = new Project {
        Link = reader.GetString(0)
      };
      if(!reader.IsDBNull(1)) project.Password = reader.GetString(1);
      project.Deleting = reader.GetBoolean(2);
      return project;
    }

    /// <summary>
    /// Upsert keyed on link. Only password and deleting can change on an existing row; when no row
    /// matches, the INSERT adds a new project.
    /// </summary>
    public async Task SaveProjectAsync(Project project) {
      await Initialize().ConfigureAwait(false);
      
      Int32 rows = 0;
      using (var command = connection.CreateCommand()) {
        command.CommandText = "UPDATE `projects` SET `password` = @password, `deleting` = @deleting WHERE `link` = @link;";
        command.Parameters.AddWithValue("@password", project.Password);
        command.Parameters.AddWithValue("@deleting", project.Deleting);
        command.Parameters.AddWithValue("@link", project.Link);
        rows = await command.ExecuteNonQueryTrueAsync().ConfigureAwait(false);
      }
      if (rows != 1) {
        using (var command = connection.CreateCommand()) {
          command.CommandText = "INSERT INTO `projects` (`link`, `password`, `deleting`) VALUES (@link, @password, @deleting);";
          command.Parameters.AddWithValue("@link", project.Link);
          command.Parameters.AddWithValue("@password", project.Password);
          command.Parameters.AddWithValue("@deleting", project.Deleting);
          await command.ExecuteNonQueryTrueAsync().ConfigureAwait(false);
        }
      }
    }

    /// <summary>
    /// Removes only the projects row; studies that share this link are not deleted here.
    /// </summary>
    public async Task DeleteProjectAsync(string projectLink) {
      await Initialize().ConfigureAwait(false);
      
      using (var command = connection.CreateCommand()) {
        command.CommandText = "DELETE FROM `projects` WHERE `link` = @link;";
        command.Parameters.AddWithValue("@link", projectLink);
        await command.ExecuteNonQueryTrueAsync().ConfigureAwait(false);
      }
    }

    /// <summary>
    /// Reads only the first row of settings. When the table is empty, a default Settings is
    /// created, saved through SaveSettingsAsync so the next read finds a row, and returned.
    /// </summary>
    public async Task<Settings> ReadSettingsAsync() {
      await Initialize().ConfigureAwait(false);
      
      Settings result = null;
      using (var command = connection.CreateCommand()) {
        command.CommandText = "SELECT `device_id`, `sync`, `network`, `sync_timeout_minutes` FROM settings;";

        using (var reader = await command.ExecuteReaderTrueAsync(CommandBehavior.SingleRow).ConfigureAwait(false)) {
          if (await reader.ReadTrueAsync().ConfigureAwait(false)) {

            var deviceId = reader.GetString(0);

            // network holds the enum's integer value, which SaveSettingsAsync writes with an (int)
            // cast.
            result = new Settings() {
              DeviceId = deviceId,
              SyncIsEnabled = reader.GetBoolean(1),
              NetworkConnection = (NetworkConnection)reader.GetInt32(2),
              SyncTimeoutMinutes = reader.GetInt32(3)
            };
          }
        }
      }

      if (result == null) {
        result = new Settings();
        await SaveSettingsAsync(result).ConfigureAwait(false);
      }  

      return result;
    }

    /// <summary>
    /// Upsert keyed on device_id. The UPDATE matches a row only when a row with this DeviceId
    /// exists; otherwise the INSERT adds one.
    /// </summary>
    public async Task SaveSettingsAsync(Settings settings) {
      await Initialize().ConfigureAwait(false);
      
      Int32 rows = 0;
      using (var command = connection.CreateCommand()) {
        command.CommandText = "UPDATE `settings` SET `sync` = @sync, `network` = @network, `sync_timeout_minutes` = @sync_timeout_minutes WHERE `device_id` = @device_id;";
        command.Parameters.AddWithValue("@sync", settings.SyncIsEnabled);
        command.Parameters.AddWithValue("@network", (int)settings.NetworkConnection);
        command.Parameters.AddWithValue("@device_id", settings.DeviceId);
        command.Parameters.AddWithValue("@sync_timeout_minutes", settings.SyncTimeoutMinutes);
        rows = await command.ExecuteNonQueryTrueAsync().ConfigureAwait(false);
      }
      if (rows != 1) {
        using (var command = connection.CreateCommand()) {
          command.CommandText = "INSERT INTO `settings` (`device_id`, `sync`, `network`, `sync_timeout_minutes`) VALUES (@device_id, @sync, @network, @sync_timeout_minutes);";
          command.Parameters.AddWithValue("@device_id", settings.DeviceId);
          command.Parameters.AddWithValue("@sync", settings.SyncIsEnabled);
          command.Parameters.AddWithValue("@network", (int)settings.NetworkConnection);
          command.Parameters.AddWithValue("@sync_timeout_minutes", settings.SyncTimeoutMinutes);
          await command.ExecuteNonQueryTrueAsync().ConfigureAwait(false);
        }
      }
    }

    /// <summary>
    /// Marks the object disposed even when no connection was ever opened, so later calls fail in
    /// Initialize instead of reopening the file.
    /// </summary>
    public void Dispose() {
      connection?.Dispose();
      isDisposed = true;
    }

    /// <summary>
    /// Runs before every public operation. It throws once the object is disposed; otherwise, until
    /// one call succeeds, it opens the connection and brings the schema up to date, and after that
    /// it returns at once.
    /// </summary>
    private async Task Initialize() {
      if (isDisposed) {
        throw new ObjectDisposedException("connection", "Attempting to access a disposed SQLite database connection!");
      }

      if (!isInitialized) {
        // check if a database file exists and contains data.
        var info = new FileInfo(dbPath);
        // A zero-length file counts as absent, so it gets a fresh schema instead of a version
        // lookup.
        bool hasExistingDb = info.Exists && info.Length > 0;

        // The existence check must run before opening, since opening the path can create the file
        // and make it look existing.
        // A connection left by an earlier call whose create or update failed is closed first.
        connection?.Dispose();
        connection = SQLiteExtensions.OpenDatabase(dbPath, false);

        // An existing non-empty file is migrated from its stored versions; a new or empty file has
        // all of its tables created.
        if (hasExistingDb) {
          await UpdateDatabase().ConfigureAwait(false);
        } else {
          await CreateDatabase().ConfigureAwait(false);
        }

        isInitialized = true;
      }
    }

    /// <summary>
    /// Has the migrator create schema_versions first, then the studies, projects and settings
    /// tables, in that order.
    /// </summary>
    private async Task CreateDatabase() {
      await dalMigrator.CreateAsync(Names.SchemaVersionsName).ConfigureAwait(false);
      await dalMigrator.CreateAsync(Names.StudiesName).ConfigureAwait(false);
      await dalMigrator.CreateAsync(Names.ProjectsName).ConfigureAwait(false);
      await dalMigrator.CreateAsync(Names.SettingsName).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads one version per table from schema_versions. All three must be present and non-zero
    /// before any migration runs.
    /// </summary>
    private async Task UpdateDatabase() {
      int studiesVersion = 0;
      int projectsVersion = 0;
      int settingsVersion = 0;

      using (var command = connection.CreateCommand()) {
        command.CommandText = "SELECT `table_name`, `schema_version` FROM `schema_versions`;";

        using (var reader = await command.ExecuteReaderTrueAsync().ConfigureAwait(false)) {
          while (await reader.ReadTrueAsync().ConfigureAwait(false)) {
            var tableName = reader.GetString(0);

            // Any row naming another table stops initialization, so schema_versions may hold only
            // these three names.
            switch (tableName) {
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
                throw new InvalidOperationException("Unexpected table name " + tableName + " returned when reading schema version!");
            }
          }
        }
      }

      // A version still at 0 means its row was missing. The exception leaves Initialize with
      // isInitialized false, so the next call reopens the file and tries again.
      if (studiesVersion == 0) {
        throw new InvalidOperationException("'studies' schema version not stored in database!");
      }
      if (projectsVersion == 0) {
        throw new InvalidOperationException("'projects' schema version not stored in database!");
      }
      if (settingsVersion == 0) {
        throw new InvalidOperationException("'settings' schema version not stored in database!");
      }

      // The migrator receives each table's stored version in this order: studies, projects,
      // settings.
      await dalMigrator.UpdateAsync(Names.StudiesName, studiesVersion).ConfigureAwait(false);
      await dalMigrator.UpdateAsync(Names.ProjectsName, projectsVersion).ConfigureAwait(false);
      await dalMigrator.UpdateAsync(Names.SettingsName, settingsVersion).ConfigureAwait(false);
    }
  }
}
