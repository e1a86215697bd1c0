/*
 * Survey summary for the caller: id, name, counts of completes, incompletes, records pending
 * upload and disqualified, plus project link, status and an error message.
 */
using Newtonsoft.Json;

namespace CAPIDesktop.Models.Json
{
    public class SurveyInfo
    {
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "completes")]
        public int Completes { get; set; }

        [JsonProperty(PropertyName = "incompletes")]
        public int Incompletes { get; set; }

        [JsonProperty(PropertyName = "records_pending_upload")]
        public int RecordsPendingUpload { get; set; }

        [JsonProperty(PropertyName = "disqualified")]
        public int Disqualified { get; set; }

        [JsonProperty(PropertyName = "project_link")]
        public string ProjectLink { get; set; }

        [JsonProperty(PropertyName = "status")]
        public string Status { get; set; }

        /// <summary>
        /// Serialized as null when no error is set, because this property does not ignore nulls.
        /// </summary>
        [JsonProperty(PropertyName = "error_msg")]
        public string ErrorMessage { get; set; }
    }
}
