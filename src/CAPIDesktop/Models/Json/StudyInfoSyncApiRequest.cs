/*
 * Study request carrying only the action study_info_sync.
 */
namespace CAPIDesktop.Models.Json
{
    public class StudyInfoSyncApiRequest : StudyApiRequest
    {
        public override string Action { get; } = "study_info_sync";
    }
}
