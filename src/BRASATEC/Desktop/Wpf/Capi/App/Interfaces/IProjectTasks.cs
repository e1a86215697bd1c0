/*
 * Project listing and removal actions, each of which answers through a callback key.
 */
using System.Threading.Tasks;

namespace BRASATEC.Desktop.Wpf.Capi.App.Interfaces
{
    interface IProjectTasks
    {
        Task GetProjectLinksAsync(string callbackKey);
        Task RemoveProjectAsync(string callbackKey, string projectLink);
        Task ForceRemoveProjectAsync(string callbackKey, string projectLink);
    }
}
