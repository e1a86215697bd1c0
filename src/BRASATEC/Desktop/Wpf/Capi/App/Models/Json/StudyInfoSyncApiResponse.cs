/*
 * Sync reply holding the server timestamp, a close survey value with its message, a delete-before
 * timestamp and a list of respondents to delete.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class StudyInfoSyncApiResponse : ApiResponse
    {
        [JsonProperty(PropertyName = "server_timestamp")]
        public long ServerTimestamp { get; set; }

        /// <summary>
        /// An integer rather than a bool, so it takes whatever numeric value the server sends.
        /// </summary>
        [JsonProperty(PropertyName = "close_survey")]
        public int CloseSurvey { get; set; }

        [JsonProperty(PropertyName = "close_survey_msg")]
        public string CloseSurveyMessage { get; set; }

        [JsonProperty(PropertyName = "delete_before")]
        public long DeleteBefore { get; set; }

        /// <summary>
        /// Stays null when the JSON has no "delete_respondents" key, so code that iterates it must
        /// allow for that.
        /// </summary>
        [JsonProperty(PropertyName = "delete_respondents")]
        public IEnumerable<DeleteRespondent> DeleteRespondents { get; set; }
    }
}
