using CAPIDesktop.Models.Domain;
using System;

namespace CAPIDesktop.Interfaces
{
    /// <summary>
    /// Links the capi UI host to a task queue; ScheduleTask adds tasks and FinishTask takes the
    /// current one off.
    /// </summary>
    public interface ICapiBridge
    {
        /// <summary>
        /// The capi UI host. The bridge needs to call methods on this to have the UI respond
        /// </summary>
        IUIHost UiHost { get; set; }

        /// <summary>
        /// The callbackKey given here is the key that SendValue, SendError and RecurrentResponse
        /// use to address their replies.
        /// </summary>
        void Execute(string action, string callbackKey, string args);

        /// <summary>
        /// Return the current task and remove it from the queue
        /// </summary>
        /// <returns>The task that just completed</returns>
        CapiTask FinishTask();

        string GetGuid();

        bool HasTask(Func<CapiTask, bool> predicate);

        void RecurrentResponse<T>(string callbackKey, T value);

        void ScheduleTask(CapiTask task);

        void SendError(string callbackKey, string error);

        void SendValue<T>(string callbackKey, T value);

        void ExecuteScript(string script);

        /// <summary>
        /// Start a new UIX task representing the host, since the previous onLoad has completed
        /// </summary>
        CapiTask StartNewTask();

        void LaunchStudy(Study study);
    }
}
