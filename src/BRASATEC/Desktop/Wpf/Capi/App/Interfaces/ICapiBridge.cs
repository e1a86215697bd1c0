/*
 * Contract for the bridge between the web UI and the native side. Actions arrive by name with a
 * callback key and a string of arguments, and results or errors go back under that key. CapiTask
 * objects are scheduled, started and finished through it.
 */
using BRASATEC.Desktop.Wpf.Capi.App.Models.Domain;
using BRASATEC.Desktop.Wpf.Capi.App.Models.Json;
using System;

namespace BRASATEC.Desktop.Wpf.Capi.App.Interfaces
{
    interface ICapiBridge
    {
        IUIHost UiHost { get; set; }

        void Execute(string action, string callbackKey, string args);
        CapiTask FinishTask();
        GetGuidReturn GetGuid(string callId);
        bool HasTask(Func<CapiTask, bool> predicate);
        void RecurrentResponse<T>(string callbackKey, T value);
        void ScheduleTask(CapiTask task);
        void SendError(string callbackKey, string error);
        void SendValue<T>(string callbackKey, T value);
        void ExecuteScript(string script);
        CapiTask StartNewTask();
        void LaunchStudy(Study study);
        void WebMessageHandler(WebMessage message);
    }
}
