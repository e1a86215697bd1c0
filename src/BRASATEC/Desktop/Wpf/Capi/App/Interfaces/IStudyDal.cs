/*
 * Per-study data operations on the main store and on its backup, chosen by isBackup where a method
 * takes it. Respondents are selected by number and timestamp, by a delete-before time or from a
 * server delete list. They are then removed using a numDataTables count, the kind of value
 * GetNumberOfDataTables returns. Other members refresh the study's version, credentials,
 * respondent info, device id, closed state and path.
 */
using BRASATEC.Desktop.Wpf.Capi.App.Models.Domain;
using BRASATEC.Desktop.Wpf.Capi.App.Models.Json;
using System.Collections.Generic;
using System.Threading.Tasks;
using BRASATEC.Desktop.Wpf.Capi.App.Utils;

namespace BRASATEC.Desktop.Wpf.Capi.App.Interfaces
{
    interface IStudyDal
    {
        bool StudyIsLoaded(Study study);
        Task RefreshStudyVersionAndCredentialsAsync(Study study);
        Task SetStudyRespondentInfoAsync(Study study);
        Task SetStudyDeviceId(Study study, string deviceId);
        Task<int> GetNumberOfDataTables(Study study, bool isBackup);
        Task<int> GetRespondentCountByRespondentNumberAndTimestampUsingBackup(Study study, int respondentNumber, long endTimestamp);
        Task RemoveRespondentUsingBackup(Study study, int respondentNumber, int numDataTables);
        Task DropExcessTablesFromBackup(Study study);
        Task<bool> HasRespondents(Study study, bool isBackup);
        Task UpdateStudyInfoClosedValues(Study study, int closeSurvey, string closeMessage);
        Task<IEnumerable<int>> GetRespondentsToDeleteBefore(Study study, long deleteBefore);
        Task<IEnumerable<int>> GetRespondentsToDelete(Study study, IEnumerable<DeleteRespondent> serverDeleteRespondents);
        Task RemoveRespondentsFromMainAndBackup(Study study, IEnumerable<int> respondents, int numDataTables);
        Task UpdateStudyPathAsync(Study study);
    }
}
