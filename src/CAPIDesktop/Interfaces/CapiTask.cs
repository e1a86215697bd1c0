/*
 * Runs one background task and turns its outcome into a reply for the waiting caller. Execute logs
 * the start, awaits the subclass's Run, and maps each caught exception type to a message sent
 * through the shared capiBridge under CallbackKey. A normal return sends nothing from here, so Run
 * must send its own result. After Run returns or a failure is caught, Execute logs completion and
 * calls FinishTask and then StartNewTask on the bridge.
 */
using System;
using System.Threading.Tasks;
using CAPIDesktop.Models.Json;
using CAPIDesktop.Tasks;
using CAPIDesktop.Utils;

namespace CAPIDesktop.Interfaces
{
    public abstract class CapiTask
    {
        /// <summary>
        /// Key the bridge uses to route this task's error or value back to the right caller; set it
        /// before Execute so replies are not sent under a null key.
        /// </summary>
        public string CallbackKey { get; set; }

        protected readonly ICapiBridge capiBridge;

        public CapiTask(ICapiBridge capiBridge)
        {
            this.capiBridge = capiBridge;
        }

        public async Task Execute()
        {
            string taskName = GetType().Name;

            CapiTrace.WriteInfo($"Beginning {nameof(CapiTask)}: {taskName}");

            try
            {
                // ConfigureAwait(false) lets the rest of Execute resume on any thread instead of
                // the captured context.
                await Run().ConfigureAwait(false);
            }
            catch (HttpNotFoundException e)
            {
                // A missing project reads differently depending on whether the link was just
                // entered (LoadProjectTask) or belongs to a project already on the device.
                string errorMsg;

                // Exception handling for not found LoadProjectTask
                if (this is LoadProjectTask)
                {
                    errorMsg = "The specified project link is not valid.";
                }
                else
                {
                    // Exception handling for not found GeneralTask
                    var uri = new Uri(e.Url);
                    // Takes the first label of the host as the project name, for example myproj
                    // from myproj.example.com.
                    string projectName = uri.Host.Split('.')[0];

                    errorMsg = $"The project <span class=\"sans_bold\">{projectName}</span> cannot be found on the server. If this project is no longer needed, you may want to remove it from your device.";
                }

                CapiTrace.WriteError(e, errorMsg);
                capiBridge.SendError(CallbackKey, errorMsg);
            }
            catch (RestHandlerException e)
            {
                CapiTrace.WriteError(e, "Task failed while communicating with the project server.");
                capiBridge.SendError(CallbackKey, e.Message);
            }
            catch (VerifyPasswordException)
            {
                var statusResult = new StatusResult()
                {
                    Status = "enter_password"
                };

                capiBridge.SendValue(CallbackKey, statusResult);
            }
            catch (InvalidOperationException e)
            {
                CapiTrace.WriteError(e, $"{taskName} failure.");
                capiBridge.SendError(CallbackKey, e.Message);
            }
            catch (Exception e)
            {
                CapiTrace.WriteError(e, $"{taskName} failure.");
                capiBridge.SendError(CallbackKey, GetGenericErrorMessage(taskName));
            }

            CapiTrace.WriteInfo($"Completed {nameof(CapiTask)}: {taskName}");
            // Both bridge calls run after success and after any caught failure, so a failed task
            // still frees the queue for the next one.
            capiBridge.FinishTask();
            capiBridge.StartNewTask();
        }

        private string GetGenericErrorMessage(string taskName)
        {
            // Matching is on the runtime class name, so renaming a task class without updating
            // these strings falls through to the warning and the plain default message.
            switch (taskName)
            {
                case nameof(LoadProjectTask):
                    return "An error occurred while loading the project.";
                case "ProjectPasswordTask":
                    return "An error occurred while verifying the project password.";
                case "SurveyListTask":
                    return "An error occurred while loading the survey list.";
                case "SyncStudyTask":
                    return "An error occurred while syncing a survey.";
                case "ProjectUpCheckTask":
                    return "An error occurred while checking if the project still exists.";
                default:
                    CapiTrace.WriteWarning($"Unknown task name while looking up generic error message: {taskName}.");
                    return "An error has occurred.";
            }
        }

        protected abstract Task Run();
    }
}
