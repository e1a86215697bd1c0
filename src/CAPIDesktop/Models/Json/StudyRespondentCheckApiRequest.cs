/*
 * Study request carrying only the action study_respondent_check.
 */
namespace CAPIDesktop.Models.Json
{
    public class StudyRespondentCheckApiRequest : StudyApiRequest
    {
        public override string Action { get; } = "study_respondent_check";
    }
}
