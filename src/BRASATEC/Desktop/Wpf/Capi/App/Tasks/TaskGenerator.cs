/*
 * Builds CAPI task objects by resolving each one from the Prism container and then setting the
 * per-call values it needs, such as a callback key, project link, password or study id. The
 * grouped task interfaces for projects, settings and studies are resolved and returned with no
 * values set.
 */
using Prism.Ioc;
using BRASATEC.Desktop.Wpf.Capi.App.Interfaces;
using System.Diagnostics.CodeAnalysis;


namespace BRASATEC.Desktop.Wpf.Capi.App.Tasks;


[ExcludeFromCodeCoverage]
internal class TaskGenerator : ITaskGenerator
{

    private readonly IContainerProvider _container;


    public TaskGenerator(IContainerProvider container)
    {
        _container = container;
    }

    #region Methods

    // CAPI tasks
    public CapiTask CreateLoadProjectTask(string callbackKey, string projectLink)
    {
        // The container supplies the task's dependencies; the caller's values are assigned
        // afterwards.
        var task = _container.Resolve<LoadProjectTask>();
        task.CallbackKey = callbackKey;
        task.ProjectLink = projectLink;
        return task;
    }
    public CapiTask CreateProjectUpCheckTask(string callbackKey, string projectLink)
    {
        var task = _container.Resolve<ProjectUpCheckTask>();
        task.CallbackKey = callbackKey;
        task.ProjectLink = projectLink;
        return task;
    }
    public CapiTask CreateProjectPasswordTask(string callbackKey, string projectLink, string password, bool isLoadProject)
    {
        var task = _container.Resolve<ProjectPasswordTask>();
        task.CallbackKey = callbackKey;
        task.ProjectLink = projectLink;
        task.Password = password;
        // The isLoadProject argument is stored on the task's IsProjectLoad property.
        task.IsProjectLoad = isLoadProject;
        return task;
    }
    public IProjectTasks CreateProjectTasks()
    {
        return _container.Resolve<IProjectTasks>();
    }
    public ISettingsTasks CreateSettingsTasks()
    {
        return _container.Resolve<ISettingsTasks>();
    }
    public CapiTask CreateSyncStudyTask(string callbackKey, string studyId)
    {
        var task = _container.Resolve<SyncStudyTask>();
        task.CallbackKey = callbackKey;
        task.StudyId = studyId;
        return task;
    }
    public CapiTask CreateSurveyListTask(string callbackKey, bool shouldSync)
    {
        // The shouldSync flag is passed through unchanged.
        var task = _container.Resolve<SurveyListTask>();
        task.CallbackKey = callbackKey;
        task.ShouldSync = shouldSync;
        return task;
    }
    public IStudyTasks CreateStudyTasks()
    {
        return _container.Resolve<IStudyTasks>();
    }

    #endregion Methods
}
