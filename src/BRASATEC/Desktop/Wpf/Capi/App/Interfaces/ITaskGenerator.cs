/*
 * Factory for the CapiTask objects and task groups that project, sync, survey list and study
 * actions run through.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Interfaces
{
    interface ITaskGenerator
    {
        CapiTask CreateLoadProjectTask(string callbackKey, string projectLink);
        CapiTask CreateProjectUpCheckTask(string callbackKey, string projectLink);
        CapiTask CreateProjectPasswordTask(string callbackKey, string projectLink, string password, bool isLoadProject);
        IProjectTasks CreateProjectTasks();
        ISettingsTasks CreateSettingsTasks();
        CapiTask CreateSyncStudyTask(string callbackKey, string studyId);
        CapiTask CreateSurveyListTask(string callbackKey, bool shouldSync);
        IStudyTasks CreateStudyTasks();
    }
}
