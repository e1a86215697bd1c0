/*
 * Acknowledgement under action study_info_ack that sends deleted respondents as one string.
 */
using Newtonsoft.Json;

namespace CAPIDesktop.Models.Json
{
    public class StudyInfoAckApiRequest : StudyApiRequest
    {
        [JsonProperty(PropertyName = "deleted_respondents")]
        public string DeletedRespondents { get; set; }

        public override string Action { get; } = "study_info_ack";
    }
}
