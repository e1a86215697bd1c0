using CefSharp;
using CefSharp.WinForms;
using CAPIDesktop.Models.Domain;
using CAPIDesktop.Models.Json;
using CAPIDesktop.Utils;
using System;
using System.Collections.Generic;
using System.Device.Location;
using System.Threading.Tasks;

namespace CAPIDesktop.Interfaces
{
    /// <summary>
    /// Provides interface for CAPI data layer.
    /// </summary>
    public interface ICapiDal : IDisposable
    {
        /// <summary>
        /// Loads study data from db asynchronously.
        /// </summary>
        /// <param name="studyId">Study id.</param>
        /// <param name="context">CAPI context.</param>
        /// <returns>Task with loaded study.</returns>
        Task<Study> GetStudyAsync(string studyId, IContext context);
        /// <summary>
        /// Loads study list asynchronously.
        /// </summary>
        /// <param name="context">CAPI context.</param>
        /// <returns>Task with enumerable studies.</returns>
        Task<IEnumerable<Study>> GetStudiesAsync(IContext context);
        /// <summary>
        /// Saves study to db asynchronously.
        /// </summary>
        /// <param name="study">Study.</param>
        /// <returns>Task.</returns>
        Task SaveStudyAsync(Study study);
        /// <summary>
        /// Deletes study from db asynchronously.
        /// </summary>
        /// <param name="studyId">Study id.</param>
        /// <returns>Task.</returns>
        Task DeleteStudyAsync(string studyId);
        /// <summary>
        /// Returns how many stored studies reference the given project link; zero means no study
        /// depends on the project.
        /// </summary>
        Task<int> GetStudyCountForProjectLink(string projectLink);
        /// <summary>
        /// Loads only the studies that belong to the given project link, resolved against the
        /// supplied context.
        /// </summary>
        Task<IEnumerable<Study>> GetStudiesFromProjectAsync(string projectLink, IContext context);

        /// <summary>
        /// Loads project data from db asynchronously.
        /// </summary>
        /// <param name="projectLink">Project link.</param>
        /// <returns>Task with loaded project.</returns>
        Task<Project> GetProjectAsync(string projectLink);
        /// <summary>
        /// Loads project list from db asynchronously.
        /// </summary>
        /// <returns>Task with enumerable projects.</returns>
        Task<IEnumerable<Project>> GetProjectsAsync();
        /// <summary>
        /// Saves project to db asynchronously.
        /// </summary>
        /// <param name="project">Project.</param>
        /// <returns>Task.</returns>
        Task SaveProjectAsync(Project project);
        /// <summary>
        /// Deletes project from db asynchronously.
        /// </summary>
        /// <param name="projectLink">Project link.</param>
        /// <returns>Task.</returns>
        Task DeleteProjectAsync(string projectLink);

        /// <summary>
        /// Loads settings data from db asynchronously.
        /// </summary>
        /// <returns>Task with loaded settings.</returns>
        Task<Settings> ReadSettingsAsync();
        /// <summary>
        /// Saves settings to db asynchronously.
        /// </summary>
        /// <param name="settings">Settings.</param>
        /// <returns>Task.</returns>
        Task SaveSettingsAsync(Settings settings);
    }

    /// <summary>
    /// Provides interface for current context.
    /// </summary>
    public interface IContext
    {
        /// <summary>
        /// Study currently being run, if any; settable so a launched study can be recorded and
        /// later cleared.
        /// </summary>
        Study RunningStudy { get; set; }
        string AppVersion { get; }
        IProvidePaths PathsProvider { get; }
        Settings Settings { get; }
        /// <summary>
        /// ABI names reported for this device, exposed alongside OS name and version for device
        /// info.
        /// </summary>
        string[] SupportedAbis { get; }
        string OSName { get; }
        string OSVersion { get; }
        /// <summary>
        /// Gets full capi url.
        /// </summary>
        /// <param name="uri">Uri to use for url.</param>
        /// <returns>Url.</returns>
        string GetCapiUrl(Uri uri);
        /// <summary>
        /// Nullable result: null means connectivity could not be determined, as distinct from a
        /// definite true or false.
        /// </summary>
        bool? CanConnectToNetwork();
    }

    /// <summary>
    /// Provides interface for DAL migrator.
    /// </summary>
    public interface IDalMigrator
    {
        /// <summary>
        /// Performs table create operation asynchronously.
        /// </summary>
        /// <returns>Task.</returns>
        Task CreateAsync(string tableName);
        /// <summary>
        /// Performs table update operation asynchronously.
        /// </summary>
        /// <param name="currentVersion">Current schema version.</param>
        /// <returns>Task.</returns>
        Task UpdateAsync(string tableName, int currentVersion);
    }

    /// <summary>
    /// Provides interface for geolocation services.
    /// </summary>
    public interface IGeoLocationProvider
    {
        /// <summary>
        /// Gets geocoordinate asynchronously.
        /// </summary>
        /// <param name="desiredAccuracy">Desired accuracy.</param>
        /// <param name="timeout">Timeout.</param>
        /// <returns>Task with geocoordinate.</returns>
        Task<GeoCoordinate> GetGeoLocationAsync(GeoPositionAccuracy desiredAccuracy, TimeSpan timeout);
    }

    /// <summary>
    /// Project operations driven from the UI; each result is reported back through the given
    /// CapiTask callback key.
    /// </summary>
    public interface IProjectTasks
    {
        /// <summary>
        /// Reports the stored project links through the callback rather than returning them.
        /// </summary>
        Task GetProjectLinksAsync(string callbackKey);
        /// <summary>
        /// Removes project asynchronously.
        /// </summary>
        /// <param name="callbackKey">CapiTask callback key.</param>
        /// <param name="projectLink">Project link.</param>
        /// <returns>Task.</returns>
        Task RemoveProjectAsync(string callbackKey, string projectLink);
        /// <summary>
        /// Forces remove project asynchronously.
        /// </summary>
        /// <param name="callbackKey">CapiTask callback key.</param>
        /// <param name="projectLink">Project link.</param>
        /// <returns>Task.</returns>
        Task ForceRemoveProjectAsync(string callbackKey, string projectLink);
    }

    /// <summary>
    /// Supplies the local directory layout used for files, cache, database, logs and UI assets.
    /// </summary>
    public interface IProvidePaths
    {
        /// <summary>
        /// Gets files directory.
        /// </summary>
        string FilesDirectory { get; }
        /// <summary>
        /// Gets cache directory.
        /// </summary>
        string CacheDirectory { get; }
        /// <summary>
        /// Gets database directory.
        /// </summary>
        string DatabaseDirectory { get; }
        /// <summary>
        /// Gets perl directory.
        /// </summary>
        string PerlDirectory { get; }
        /// <summary>
        /// Gets app UI directory.
        /// </summary>
        string AppUiDirectory { get; }
        /// <summary>
        /// Gets home directory.
        /// </summary>
        string HomeDirectory { get; }
        /// <summary>
        /// Gets log directory.
        /// </summary>
        string LogDirectory { get; }

        /// <summary>
        /// Gets files directory.
        /// </summary>
        /// <param name="homeDirectory">Home directory.</param>
        /// <returns>Files directory.</returns>
        string GetFilesDirectory(string homeDirectory);
        /// <summary>
        /// Gets database directory.
        /// </summary>
        /// <param name="homeDirectory">Home directory.</param>
        /// <returns>Database directory.</returns>
        string GetDatabaseDirectory(string homeDirectory);
    }

    /// <summary>
    /// Provides interface for REST handler implementations.
    /// </summary>
    public interface IRestHandler
    {
        /// <summary>
        /// Performs api post call (using a local url) asynchronously.
        /// </summary>
        /// <typeparam name="TResponse">Response type.</typeparam>
        /// <param name="url">Url.</param>
        /// <param name="postBody">Request parameters.</param>
        /// <returns>Task with json response.</returns>
        Task<TResponse> PostLocalApiCall<TResponse>(string url,
            IDictionary<string, string> postBody) where TResponse : ApiResponse;
        /// <summary>
        /// Performs api post call asynchronously.
        /// </summary>
        /// <typeparam name="TRequest">Post body type.</typeparam>
        /// <typeparam name="TResponse">Response type.</typeparam>
        /// <param name="url">Url.</param>
        /// <param name="requestBody">Body of request.</param>
        /// <param name="checkForPasswordValidation">Should check for password validation.</param>
        /// <returns>Task with json response.</returns>
        Task<TResponse> PostApiCall<TRequest, TResponse>(string url, TRequest requestBody,
            bool checkForPasswordValidation = true)
                where TResponse : ApiResponse;
        /// <summary>
        /// Returns the response as a stream so large downloads need not be buffered as a whole; the
        /// caller owns and must dispose it.
        /// </summary>
        Task<NetworkStream> PostDownloadCall<TRequest>(string url, TRequest requestBody);
    }

    /// <summary>
    /// Settings and device operations; results go back through the CapiTask callback key, not
    /// return values.
    /// </summary>
    public interface ISettingsTasks
    {
        /// <summary>
        /// Synchronous, unlike saving, so callers must not await it.
        /// </summary>
        void GetSettings(string callbackKey);
        /// <summary>
        /// Saves settings asynchronously. If local setttings, the application will restart.
        /// </summary>
        /// <param name="callbackKey">CapiTask callback key.</param>
        /// <param name="settingsArgs">Context post back arguments used to save settings.</param>
        /// <returns>Task.</returns>
        Task SaveSettingsAsync(string callbackKey, SaveSettingsArgs settingsArgs);
        /// <summary>
        /// Reports device details such as app and OS version through the callback.
        /// </summary>
        void GetAboutDevice(string callbackKey);
        /// <summary>
        /// Reports network availability through the callback.
        /// </summary>
        void HasNetwork(string callbackKey);
        /// <summary>
        /// Sends collected logs as described by the arguments; result is reported through the
        /// callback.
        /// </summary>
        Task SendLogs(string callbackKey, SendLogsArgs sendLogsArgs);
    }

    /// <summary>
    /// Provides interface for study DAL implementation.
    /// </summary>
    public interface IStudyDal
    {
        /// <summary>
        /// Gets a value indicating whether study is loaded. CAPI loads a study when CAPI only needs the
        /// talent sheets.
        /// </summary>
        /// <param name="study">Study.</param>
        /// <returns>True if loaded, otherwise false.</returns>
        bool StudyIsLoaded(Study study);
        /// <summary>
        /// Refreshes the study version and credentials asynchronously.
        /// </summary>
        /// <param name="study">Study.</param>
        /// <returns>Task.</returns>
        Task RefreshStudyVersionAndCredentialsAsync(Study study);
        /// <summary>
        /// Sets the StudyRespondentInfo table with respondent numbers and study versions asynchronously.
        /// </summary>
        /// <param name="study">Study.</param>
        /// <returns>Task.</returns>
        Task SetStudyRespondentInfoAsync(Study study);
        /// <summary>
        /// Sets the study device id.
        /// </summary>
        /// <param name="study">Study.</param>
        /// <param name="deviceId">Device id.</param>
        /// <returns>Task.</returns>
        Task SetStudyDeviceId(Study study, string deviceId);
        /// <summary>
        /// Gets the number of data tables in a study asynchronously.
        /// </summary>
        /// <param name="study">Study.</param>
        /// <returns>Task with number of data tables.</returns>
        Task<int> GetNumberOfDataTables(Study study, bool isBackup);
        /// <summary>
        /// Gets the respondent count in the backup data tables by end timestamp, asynchronously.
        /// </summary>
        /// <param name="study">Study.</param>
        /// <param name="respondentNumber">Respondent number.</param>
        /// <param name="endTimestamp">End timestamp.</param>
        /// <returns>Task with respondent count.</returns>
        Task<int> GetRespondentCountByRespondentNumberAndTimestampUsingBackup(Study study, int respondentNumber, long endTimestamp);
        /// <summary>
        /// Removes a respondent using the backup data tables, asynchronously.
        /// </summary>
        /// <param name="study">Study.</param>
        /// <param name="respondentNumber">Respondent number.</param>
        /// <param name="numDataTables">Number of data tables.</param>
        /// <returns>Task.</returns>
        Task RemoveRespondentUsingBackup(Study study, int respondentNumber, int numDataTables);
        /// <summary>
        /// Removes unecessary/excess data tables, asynchronously.
        /// </summary>
        /// <param name="study">Study.</param>
        /// <returns>Task.</returns>
        Task DropExcessTablesFromBackup(Study study);
        /// <summary>
        /// Determines whether the study has any respondents, asynchronously.
        /// </summary>
        /// <param name="study">Study.</param>
        /// <param name="isBackup">Backup result flag.</param>
        /// <returns>Task with boolean.</returns>
        Task<bool> HasRespondents(Study study, bool isBackup);
        /// <summary>
        /// Updates Studyinfo table Closed and CloseMessage fields.
        /// </summary>
        /// <param name="study">Study.</param>
        /// <param name="closeSurvey">Close survey value.</param>
        /// <param name="closeMessage">Close message value.</param>
        /// <returns>Task.</returns>
        Task UpdateStudyInfoClosedValues(Study study, int closeSurvey, string closeMessage);
        /// <summary>
        /// Returns respondent numbers whose data is older than the given timestamp.
        /// </summary>
        Task<IEnumerable<int>> GetRespondentsToDeleteBefore(Study study, long deleteBefore);
        /// <summary>
        /// Matches the server's delete list against local respondents and returns the local numbers
        /// to remove.
        /// </summary>
        Task<IEnumerable<int>> GetRespondentsToDelete(Study study, IEnumerable<DeleteRespondent> serverDeleteRespondents);
        /// <summary>
        /// Removal covers both main and backup tables, so numDataTables must match the study's
        /// table count.
        /// </summary>
        Task RemoveRespondentsFromMainAndBackup(Study study, IEnumerable<int> respondents, int numDataTables);
        /// <summary>
        /// Updates the StudyPath asynchronously.
        /// </summary>
        /// <param name="study">Study.</param>
        /// <returns>Task.</returns>
        Task UpdateStudyPathAsync(Study study);
    }

    /// <summary>
    /// Study operations started from the UI; results go through the callback key.
    /// </summary>
    public interface IStudyTasks
    {
        /// <summary>
        /// Starts the survey for the given study id.
        /// </summary>
        Task RunSurvey(string callbackKey, string studyId);
        /// <summary>
        /// Reports survey information for the given study id through the callback.
        /// </summary>
        Task GetSurveyInfo(string callbackKey, string studyId);
    }

    /// <summary>
    /// Factory for UI-triggered tasks; every created task carries the callback key it reports to.
    /// </summary>
    public interface ITaskGenerator
    {
        /// <summary>
        /// Task that downloads and stores the project at the given link.
        /// </summary>
        CapiTask CreateLoadProjectTask(string callbackKey, string projectLink);
        /// <summary>
        /// Task that checks whether the project at the link is reachable.
        /// </summary>
        CapiTask CreateProjectUpCheckTask(string callbackKey, string projectLink);
        /// <summary>
        /// isLoadProject selects whether a correct password continues into loading the project.
        /// </summary>
        CapiTask CreateProjectPasswordTask(string callbackKey, string projectLink,
            string password, bool isLoadProject);
        /// <summary>
        /// Creates the project operation handler.
        /// </summary>
        IProjectTasks CreateProjectTasks();
        /// <summary>
        /// Creates the settings operation handler.
        /// </summary>
        ISettingsTasks CreateSettingsTasks();
        /// <summary>
        /// Task that syncs collected respondent data for one study with the server.
        /// </summary>
        CapiTask CreateSyncStudyTask(string callbackKey, string studyId);
        /// <summary>
        /// shouldSync chooses whether the list is synced with the server before being reported.
        /// </summary>
        CapiTask CreateSurveyListTask(string callbackKey, bool shouldSync);
        /// <summary>
        /// Creates the study operation handler.
        /// </summary>
        IStudyTasks CreateStudyTasks();
    }

    /// <summary>
    /// Converts binary data to text and back; Decode must reverse Encode exactly.
    /// </summary>
    public interface ITextEncoder
    {
        /// <summary>
        /// Produces text that Decode can turn back into the same bytes.
        /// </summary>
        string Encode(byte[] data);
        /// <summary>
        /// Input is expected to be text produced by Encode.
        /// </summary>
        byte[] Decode(string text);
    }

    /// <summary>
    /// Provides interface for CAPI desktop UI host.
    /// </summary>
    public interface IUIHost
    {
        /// <summary>
        /// Embedded browser that shows the surveys.
        /// </summary>
        ChromiumWebBrowser WebBrowser { get; }
        /// <summary>
        /// Opens the given study in the host UI.
        /// </summary>
        void LaunchStudy(Study study);
        /// <summary>
        /// Shuts down the host application.
        /// </summary>
        void CloseApplication();
    }

    /// <summary>
    /// Checks user-entered server URLs before they are used.
    /// </summary>
    public interface IUrlValidator
    {
        /// <summary>
        /// Try-pattern: returns false when the url cannot be parsed, and uri is then not usable.
        /// </summary>
        bool CreateCleanUri(string url, out Uri uri);
        /// <returns>Returns error message if there is one, otherwise null.</returns>
        string Validate(Uri newUri, Uri existingUri);
    }
}
