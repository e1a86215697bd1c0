/*
 * Settings, device, network and log actions that report back through a callback key; saving
 * settings and sending logs run asynchronously.
 */
using BRASATEC.Desktop.Wpf.Capi.App.Models.Json;
using System.Threading.Tasks;

namespace BRASATEC.Desktop.Wpf.Capi.App.Interfaces
{
    interface ISettingsTasks
    {
        void GetSettings(string callbackKey);
        Task SaveSettingsAsync(string callbackKey, SaveSettingsArgs settingsArgs);
        void GetAboutDevice(string callbackKey);
        void HasNetwork(string callbackKey);
        Task SendLogs(string callbackKey, SendLogsArgs sendLogsArgs);
    }
}
