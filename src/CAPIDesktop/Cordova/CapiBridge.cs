/*
 * Routes named actions from the embedded browser page to task objects and sends each reply back as
 * a JSON result passed to Capi.ReceiveFromExternal, tagged with the caller's callback key. Some
 * actions are queued in _pendingTasks, where only the head runs. Others call project, study or
 * settings tasks directly. The queue protocol is as follows: ScheduleTask starts a task only when
 * the queue was empty, FinishTask removes the head without starting anything, and StartNewTask
 * then executes the new head. All queue access locks on _pendingTasks, and UiHost must be set
 * before any reply, launch or close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using CefSharp;
using Newtonsoft.Json;
using CAPIDesktop.Interfaces;
using CAPIDesktop.Models.Domain;
using CAPIDesktop.Models.Json;
using CAPIDesktop.Tasks;
using CAPIDesktop.Utils;

namespace CAPIDesktop.Cordova
{
    [ExcludeFromCodeCoverage]
    public class CapiBridge : ICapiBridge
    {
        /// <summary>
        /// The head of the list is the task that is currently running. Every queue operation locks
        /// on this list.
        /// </summary>
        private readonly LinkedList<CapiTask> _pendingTasks;
        /// <summary>
        /// Supplies both the task objects that go into the queue and the project, study and
        /// settings task objects that are called directly; Execute asks it for a new one on each
        /// call.
        /// </summary>
        private readonly ITaskGenerator _taskGenerator;
        /// <summary>
        /// Shared context whose RunningStudy is set only while LaunchStudy is running.
        /// </summary>
        private readonly IContext _context;

        /// <summary>
        /// The constructor does not set this, so it must be assigned before LaunchStudy, Close,
        /// ExecuteScript or any reply method is called, since all of them go through it.
        /// </summary>
        public IUIHost UiHost { get; set; }

        public CapiBridge(ITaskGenerator taskGenerator, IContext context)
        {
            _pendingTasks = new LinkedList<CapiTask>();
            _taskGenerator = taskGenerator;
            _context = context;
        }

        /// <summary>
        /// RunningStudy is visible only while UiHost.LaunchStudy blocks. The finally block resets
        /// it to null even if the launch throws, so no stale study stays in the context afterwards.
        /// </summary>
        public void LaunchStudy(Study study)
        {
            _context.RunningStudy = study;
            try
            {
                UiHost.LaunchStudy(study);
            }
            finally
            {
                _context.RunningStudy = null;
            }
        }


        public void ScheduleTask(CapiTask task)
        {
            lock (_pendingTasks)
            {
                _pendingTasks.AddLast(task);
                // A count of 1 means the queue was empty, so nothing else is running and this task
                // starts at once. Otherwise it waits until the tasks ahead of it finish.
                if (_pendingTasks.Count == 1)
                {
                    //We don't currently have a current task, so let's kick this one off
                    _pendingTasks.First.Value.Execute();
                }
            }
        }

        /// <summary>
        /// Expected to follow FinishTask: it executes whatever task is now at the head and returns
        /// it. It returns null when the queue is empty. For example, with queue [A, B], FinishTask
        /// returns A and StartNewTask then executes and returns B. With [A] only, StartNewTask
        /// returns null. Each call executes the head again, so the expected order is one
        /// StartNewTask after each FinishTask.
        /// </summary>
        public CapiTask StartNewTask()
        {
            lock (_pendingTasks)
            {
                if (_pendingTasks.Count > 0)
                {
                    _pendingTasks.First.Value.Execute();
                    return _pendingTasks.First.Value;
                }
            }
            return null;
        }

        //Use this to determine the end of a task.
        //It will remove the first task in the queue,
        //but will not execute the next task.
        public CapiTask FinishTask()
        {
            lock (_pendingTasks)
            {
                // LinkedList.RemoveFirst throws InvalidOperationException on an empty list, so an
                // empty queue yields null instead.
                if (_pendingTasks.Count == 0)
                {
                    return null;
                }
                var firstTask = _pendingTasks.First.Value;
                _pendingTasks.RemoveFirst();
                return firstTask;
            }
        }

        // Returns true if a task matching the predicate exists in the queue
        public bool HasTask(Func<CapiTask, bool> predicate)
        {
            lock (_pendingTasks)
            {
                // The predicate runs while the lock is held, so it sees the queue as it is,
                // including the running head.
                return _pendingTasks.Any(predicate);
            }
        }

        /// <summary>
        /// Format "D" gives 32 hex digits in hyphenated groups of 8-4-4-4-12.
        /// </summary>
        public string GetGuid() => Guid.NewGuid().ToString("D");

        public void LaunchExternalUrl(string url)
        {
            Process.Start(url);
        }

        public void Close()
        {
            UiHost.CloseApplication();
        }

        /// <summary>
        /// callbackKey is echoed in every reply, and args is JSON parsed into a different type per
        /// action. When parsing fails, DeserializeArgs has already sent an error and returns null,
        /// so the null checks below skip the action.
        /// </summary>
        public void Execute(string action, string callbackKey, string args)
        {


            try
            {
                switch (action)
                {
                    case "loadproject":
                        var projectLinkArgs = DeserializeArgs<ProjectLinkArgs>(args, callbackKey);
                        if (projectLinkArgs != null)
                        {
                            ScheduleTask(_taskGenerator.CreateLoadProjectTask(callbackKey, projectLinkArgs.ProjectLink));
                        }
                        break;

                    case "projectupcheck":
                        var projectUpCheckArgs = DeserializeArgs<ProjectLinkArgs>(args, callbackKey);
                        if (projectUpCheckArgs != null)
                        {
                            ScheduleTask(_taskGenerator.CreateProjectUpCheckTask(callbackKey, projectUpCheckArgs.ProjectLink));
                        }
                        break;

                    case "projectpassword":
                        var projectPasswordArgs = DeserializeArgs<ProjectPasswordArgs>(args, callbackKey);
                        if (projectPasswordArgs != null)
                        {
                            ScheduleTask(_taskGenerator.CreateProjectPasswordTask(callbackKey, projectPasswordArgs.ProjectLink, projectPasswordArgs.Password, projectPasswordArgs.IsLoadProject));
                        }
                        break;

                    // Unlike the cases that schedule tasks, these project, study and settings
                    // calls run directly, outside the queue, and are not awaited.
                    case "getprojectlinks":
                        _taskGenerator.CreateProjectTasks().GetProjectLinksAsync(callbackKey);
                        break;

                    case "removeproject":
                        var removeArgs = DeserializeArgs<ProjectLinkArgs>(args, callbackKey);
                        if (removeArgs != null)
                        {
                            _taskGenerator.CreateProjectTasks().RemoveProjectAsync(callbackKey, removeArgs.ProjectLink);
                        }
                        break;

                    case "forceremoveproject":
                        var removeForceArgs = DeserializeArgs<ProjectLinkArgs>(args, callbackKey);
                        if (removeForceArgs != null)
                        {
                            _taskGenerator.CreateProjectTasks().ForceRemoveProjectAsync(callbackKey, removeForceArgs.ProjectLink);
                        }
                        break;

                    case "getsurveyinfo":
                        var infoArgs = DeserializeArgs<SurveyIdArgs>(args, callbackKey);
                        if (infoArgs != null)
                        {
                            _taskGenerator.CreateStudyTasks().GetSurveyInfo(callbackKey, infoArgs.SurveyId);
                        }
                        break;

                    case "getsurveylist":
                        var listArgs = DeserializeArgs<GetSurveyListArgs>(args, callbackKey);
                        if (listArgs != null)
                        {
                            ScheduleTask(_taskGenerator.CreateSurveyListTask(callbackKey, listArgs.ShouldSync));
                        }
                        break;

                    case "syncsurvey":
                        var syncArgs = DeserializeArgs<SurveyIdArgs>(args, callbackKey);
                        if (syncArgs != null)
                        {

                            // If the generator returns some other type, the throw below is an
                            // InvalidOperationException, so the catch sends that exact message to
                            // the page.
                            var syncTask = _taskGenerator.CreateSyncStudyTask(callbackKey, syncArgs.SurveyId) as SyncStudyTask;
                            if (syncTask == null)
                                throw new InvalidOperationException("ITaskGenerator.CreateSyncStudyTask did not return a SyncStudyTask instance!");
                            // A sync for the same study that is already running or queued is not
                            // scheduled again. The new request's callback then gets no reply from
                            // a sync.
                            if (HasTask(t => t is SyncStudyTask sync && sync.StudyId == syncTask.StudyId) == false)
                                ScheduleTask(syncTask);
                        }
                        break;

                    case "runsurvey":
                        var runArgs = DeserializeArgs<SurveyIdArgs>(args, callbackKey);
                        if (runArgs != null)
                        {

                            _taskGenerator.CreateStudyTasks().RunSurvey(callbackKey, runArgs.SurveyId);
                        }
                        break;

                    case "getabout":
                        _taskGenerator.CreateSettingsTasks().GetAboutDevice(callbackKey);
                        break;

                    case "getsettings":
                        _taskGenerator.CreateSettingsTasks().GetSettings(callbackKey);
                        break;

                    case "savesettings":
                        var settingsArgs = DeserializeArgs<SaveSettingsArgs>(args, callbackKey);
                        if (settingsArgs != null)
                        {
                            _taskGenerator.CreateSettingsTasks().SaveSettingsAsync(callbackKey, settingsArgs);
                        }
                        break;

                    case "hasnetwork":

                        _taskGenerator.CreateSettingsTasks().HasNetwork(callbackKey);
                        break;

                    case "sendlogs":
                        var sendLogsArgs = DeserializeArgs<SendLogsArgs>(args, callbackKey);
                        // There is no null check here, so after a failed parse SendLogs still
                        // receives null even though the page was already sent an error.
                        _taskGenerator.CreateSettingsTasks().SendLogs(callbackKey, sendLogsArgs);
                        break;
                    case "logmessage":
                        var logMessageArgs = DeserializeArgs<LogMessageArgs>(args, callbackKey);
                        if (logMessageArgs != null)
                        {
                            // Info and any unrecognised level are both written as info.
                            switch (logMessageArgs.LogLevel)
                            {
                                case JavaScriptLogLevel.Warning:
                                    CapiTrace.WriteWarning("Logging warning from JavaScript: " + logMessageArgs.Message);
                                    break;
                                case JavaScriptLogLevel.Error:
                                    CapiTrace.WriteError("Logging error from JavaScript: " + logMessageArgs.Message);
                                    break;
                                case JavaScriptLogLevel.Info:
                                default:
                                    CapiTrace.WriteInfo("Logging info from JavaScript: " + logMessageArgs.Message);
                                    break;
                            }
                        }
                        break;
                    default:
                        // An action such as "foo" is answered with the error "Unknown action
                        // 'foo'".
                        SendError(callbackKey, "Unknown action '" + action + "'");
                        break;
                }
            }
            catch (InvalidOperationException ex)
            {
                // The message of an InvalidOperationException is sent to the page unchanged, so
                // such messages must be readable by the user.
                CapiTrace.WriteError(ex, "Exception at CapiBridge: " + action + " - " + ArgsForLog(action, args) + ".");
                SendError(callbackKey, ex.Message);
            }
            catch (Exception ex)
            {
                CapiTrace.WriteError(ex, "Exception at CapiBridge: " + action + " - " + ArgsForLog(action, args) + ".");
                // Any other exception sends only fixed generic text to the page; the details go to
                // the log alone.
                SendError(callbackKey, "We're sorry, something went wrong.");
            }
        }

        /// <summary>
        /// Sends a non-final response, so the page keeps the callback open for more values.
        /// </summary>
        public void RecurrentResponse<T>(string callbackKey, T value)
        {
            SendResponse(callbackKey, false, value);
        }

        /// <summary>
        /// A final reply, after which the page may release the callback.
        /// </summary>
        public void SendValue<T>(string callbackKey, T value)
        {
            SendResponse(callbackKey, true, value);
        }

        public void SendError(string callbackKey, string error)
        {
            // Marks failure and ends the callback; value stays null.
            var result = new CordovaResult
            {
                callbackKey = callbackKey,
                final = true,
                success = false,
                error = error
            };

            // Serializes all five CordovaResult properties under their lower-case names, with null
            // values included.
            var answer = result.ToJSON();

            // ExecuteScriptAsync may be called from any thread. The JSON object is embedded
            // directly as a script literal.
            UiHost.WebBrowser.ExecuteScriptAsync("Capi.ReceiveFromExternal(" + answer + ");");
        }

        /// <summary>
        /// Runs the given script as is, without wrapping it in Capi.ReceiveFromExternal.
        /// </summary>
        public void ExecuteScript(string script)
        {
            UiHost.WebBrowser.ExecuteScriptAsync(script);
        }

        #region Stuff to help us send responses

        //Universal method for sending responses
        private void SendResponse<T>(string callbackKey, bool final, T value)
        {
            var result = new CordovaResult
            {
                callbackKey = callbackKey,
                final = final,
                value = value
            };

            var answer = result.ToJSON();

            // For key "k1" and value 5 with final false, the script is
            // Capi.ReceiveFromExternal({"success":true,"final":false,"error":null,"callbackKey":"k1","value":5});
            UiHost.WebBrowser.ExecuteScriptAsync("Capi.ReceiveFromExternal(" + answer + ");");
        }

        #endregion

        //Used to deserialize the json passed to the Execute method
        private T DeserializeArgs<T>(string args, string callbackKey) where T : class
        {
            // Starts as null so that a failed parse returns null. The JSON literal null also
            // yields null, and in that case no error is sent.
            T result = null;
            try
            {
                result = JsonConvert.DeserializeObject<T>(args);
            }
            catch (Exception e)
            {
                // The parser's own exception message is appended, so the page sees why the JSON
                // was rejected.
                SendError(callbackKey, "Invalid data sent: " + e.Message);
            }
            return result;
        }

        private static string ArgsForLog(string action, string args)
        {
            // The projectpassword args contain the password, so they are logged as "(hidden)".
            // Args for every other action are logged verbatim.
            return action == "projectpassword" ? "(hidden)" : args;
        }
    }

    [ExcludeFromCodeCoverage]
    class CordovaResult
    {
        /// <summary>
        /// success and final both default to true, so SendResponse sets only final and value, and
        /// SendError overrides success.
        /// </summary>
        public bool success { get; set; } = true;
        public bool final { get; set; } = true;
        public string error { get; set; }
        public string callbackKey { get; set; }
        /// <summary>
        /// Typed as object, so the value is serialized by its runtime type.
        /// </summary>
        public object value { get; set; }
        public string ToJSON()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
