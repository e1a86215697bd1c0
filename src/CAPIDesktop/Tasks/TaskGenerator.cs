/*
 * Builds task objects from the Autofac container. Each Create...Task method resolves a concrete
 * task type and sets the values it needs, such as the callback key and a project link or study id.
 * The other methods return a resolved task-group service as it comes. Whether a resolve gives a
 * new or a shared instance depends on how the container is registered.
 */
using Autofac;
using CAPIDesktop.Interfaces;

namespace CAPIDesktop.Tasks {
  public class TaskGenerator : ITaskGenerator {
    private readonly IComponentContext container;

    public TaskGenerator(IComponentContext container) {
      this.container = container;
    }
    
    public CapiTask CreateLoadProjectTask(string callbackKey, string projectLink) {
      var task = container.Resolve<LoadProjectTask>();
      task.CallbackKey = callbackKey;
      task.ProjectLink = projectLink;
      return task;
    }

    public CapiTask CreateProjectUpCheckTask(string callbackKey, string projectLink) {
      var task = container.Resolve<ProjectUpCheckTask>();
      task.CallbackKey = callbackKey;
      task.ProjectLink = projectLink;
      return task;
    }

    /// <summary>
    /// The isLoadProject argument is stored on the task as IsProjectLoad.
    /// </summary>
    public CapiTask CreateProjectPasswordTask(string callbackKey, string projectLink, string password, bool isLoadProject) {
      var task = container.Resolve<ProjectPasswordTask>();
      task.CallbackKey = callbackKey;
      task.ProjectLink = projectLink;
      task.Password = password;
      task.IsProjectLoad = isLoadProject;
      return task;
    }

    public IProjectTasks CreateProjectTasks() {
      return container.Resolve<IProjectTasks>();
    }

    public ISettingsTasks CreateSettingsTasks() {
      return container.Resolve<ISettingsTasks>();
    }

    public CapiTask CreateSyncStudyTask(string callbackKey, string studyId) {
      var task = container.Resolve<SyncStudyTask>();
      task.CallbackKey = callbackKey;
      task.StudyId = studyId;
      return task;
    }

    public CapiTask CreateSurveyListTask(string callbackKey, bool shouldSync) {
      var task = container.Resolve<SurveyListTask>();
      task.CallbackKey = callbackKey;
      task.ShouldSync = shouldSync;
      return task;
    }

    public IStudyTasks CreateStudyTasks() {
      return container.Resolve<IStudyTasks>();
    }
  }
}
