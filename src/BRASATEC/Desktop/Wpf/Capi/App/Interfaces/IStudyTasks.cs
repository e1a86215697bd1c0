/*
 * Runs a survey or fetches its info by study id, answering on a callback key.
 */
using System.Threading.Tasks;

namespace BRASATEC.Desktop.Wpf.Capi.App.Interfaces
{
    interface IStudyTasks
    {
        Task RunSurvey(string callbackKey, string studyId);
        Task GetSurveyInfo(string callbackKey, string studyId);
    }
}
