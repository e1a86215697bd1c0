/*
 * Study request carrying only the action study_list_files.
 */
namespace CAPIDesktop.Models.Json
{
    public class StudyListFilesApiRequest : StudyApiRequest
    {
        public override string Action { get; } = "study_list_files";
    }
}
