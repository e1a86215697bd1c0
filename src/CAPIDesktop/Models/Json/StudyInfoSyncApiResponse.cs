/*
 * Sync reply with a server timestamp, a close-survey code and message, a delete-before value and a
 * list of respondents to delete, each identified by number and start time.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CAPIDesktop.Models.Json
{
    public class StudyInfoSyncApiResponse : ApiResponse
    {
        [JsonProperty(PropertyName = "server_timestamp")]
        public long ServerTimestamp { get; set; }
        [JsonProperty(PropertyName = "close_survey")]
        public int CloseSurvey { get; set; }
        [JsonProperty(PropertyName = "close_survey_msg")]
        public string CloseSurveyMessage { get; set; }
        [JsonProperty(PropertyName = "delete_before")]
        public long DeleteBefore { get; set; }
        /// <summary>
        /// Left null when the reply has no "delete_respondents" key, so check before enumerating.
        /// </summary>
        [JsonProperty(PropertyName = "delete_respondents")]
        public IEnumerable<DeleteRespondent> DeleteRespondents { get; set; }
    }

    public class DeleteRespondent
    {
        [JsonProperty(PropertyName = "respnum")]
        public int RespondentNumber { get; set; }
        [JsonProperty(PropertyName = "starttime")]
        public long StartTime { get; set; }
    }
}
