/*
 * Asynchronous storage for studies, projects and settings. Projects are keyed by project link and
 * studies by id, study reads take an IContext, and implementations are disposable.
 */
using BRASATEC.Desktop.Wpf.Capi.App.Models.Domain;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BRASATEC.Desktop.Wpf.Capi.App.Interfaces
{
    interface ICapiDal : IDisposable
    {
        Task<Study> GetStudyAsync(string studyId, IContext context);
        Task<IEnumerable<Study>> GetStudiesAsync(IContext context);
        Task SaveStudyAsync(Study study);
        Task DeleteStudyAsync(string studyId);

        Task<int> GetStudyCountForProjectLink(string projectLink);
        Task<IEnumerable<Study>> GetStudiesFromProjectAsync(string projectLink, IContext context);

        Task<Project> GetProjectAsync(string projectLink);
        Task<IEnumerable<Project>> GetProjectsAsync();
        Task SaveProjectAsync(Project project);
        Task DeleteProjectAsync(string projectLink);

        Task<Settings> ReadSettingsAsync();
        Task SaveSettingsAsync(Settings settings);
    }
}
