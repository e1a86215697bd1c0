/*
 * Study request with the action "study_info_ack" that sends the deleted respondents as one string
 * rather than as a list.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class StudyInfoAckApiRequest : StudyApiRequest
    {
        [JsonProperty(PropertyName = "deleted_respondents")]
        public string DeletedRespondents { get; set; }

        public override string Action { get; } = "study_info_ack";
    }
}
