/*
 * Serves as the base for bridge operations: subclasses implement Run, and Execute wraps it with
 * trace logging and error translation. Each exception from Run becomes one error message sent
 * through the bridge under CallbackKey, except a password challenge, which is sent as a status
 * value. Execute catches every exception from Run rather than rethrowing it. After any outcome it
 * logs completion and calls FinishTask and then StartNewTask on the bridge, so CallbackKey must be
 * set before Execute is called.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using BRASATEC.Desktop.Wpf.Capi.App.Models.Json;
using BRASATEC.Desktop.Wpf.Capi.App.Utils;

namespace BRASATEC.Desktop.Wpf.Capi.App.Interfaces
{
    [ExcludeFromCodeCoverage]
    abstract class CapiTask
    {
        protected readonly ICapiBridge CapiBridge;
        protected abstract System.Threading.Tasks.Task Run();

        public string CallbackKey { get; set; }

        public CapiTask(ICapiBridge capiBridge)
        {
            CapiBridge = capiBridge;
        }

        public async System.Threading.Tasks.Task Execute()
        {
            var taskName = GetType().Name;

            CapiTrace.WriteInfo("Beginning CapiTask: " + taskName);
            try
            {
                await Run().ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (HttpNotFoundException ex)
            {
                string error;
                // A not-found during project loading is reported as a bad link; other tasks name
                // the project from the host of the failing URL.
                if (this is Tasks.LoadProjectTask)
                {
                    error = "The specified project link is not valid.";
                }
                else
                {
                    var uri = new Uri(ex.Url);
                    // The project name is taken as the first host label, e.g. "alpha.example.com"
                    // gives "alpha", and a host with no dot gives itself.
                    var projectName = uri.Host.Split('.')[0];
                    error = "The project <span class=\"sans_bold\">" + projectName + "</span> cannot be found on the server. If this project is no longer needed, you may want to remove it from your device.";
                }
                CapiTrace.WriteError(ex, error);
                CapiBridge.SendError(CallbackKey, error);
            }
            catch (RestHandlerException ex)
            {
                CapiTrace.WriteError(ex, "Task failed while communicating with the project server.");
                CapiBridge.SendError(CallbackKey, ex.Message);
            }
            catch(VerifyPasswordException)
            {
                // A password challenge is not reported as an error; the bridge receives the status
                // 'enter_password' under the same callback key.
                CapiBridge.SendValue(callbackKey: CallbackKey, value: new StatusResult { Status = "enter_password" });
            }
            catch (InvalidOperationException ex)
            {
                CapiTrace.WriteError(ex, taskName + " failure.");
                CapiBridge.SendError(CallbackKey, ex.Message);
            }
            catch (Exception ex)
            {
                CapiTrace.WriteError(ex, taskName + " failure.");
                CapiBridge.SendError(CallbackKey, GetGenericErrorMessage(taskName));
            }

            CapiTrace.WriteInfo("Completed CapiTask: " + taskName);
            CapiBridge.FinishTask();
            CapiBridge.StartNewTask();
        }

        /// <summary>
        /// Messages are keyed by runtime type name, so a renamed or new task class gets the default
        /// message and a logged warning.
        /// </summary>
        private string GetGenericErrorMessage(string taskName)
        {
            string error;
            switch (taskName)
            {
                case "LoadProjectTask":
                    error = "An error occurred while loading the project.";
                    break;
                case "ProjectPasswordTask":
                    error = "An error occurred while verifying the project password.";
                    break;
                case "SurveyListTask":
                    error = "An error occurred while loading the survey list.";
                    break;
                case "SyncStudyTask":
                    error = "An error occurred while syncing a survey.";
                    break;
                case "ProjectUpCheckTask":
                    error = "An error occurred while checking if the project still exists.";
                    break;
                default:
                    CapiTrace.WriteWarning("Unknown task name while looking up generic error message: " + taskName + ".");
                    error = "An error has occurred.";
                    break;
            }
            return error;
        }
    }
}
