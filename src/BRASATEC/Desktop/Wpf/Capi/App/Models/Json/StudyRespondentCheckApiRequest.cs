/*
 * Study request whose only addition is the constant action "study_respondent_check".
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class StudyRespondentCheckApiRequest : StudyApiRequest
    {
        public override string Action { get; } = "study_respondent_check";
    }
}
