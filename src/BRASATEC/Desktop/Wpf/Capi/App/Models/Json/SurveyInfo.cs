/*
 * Summary of one survey: id and name, counts of completes, incompletes, disqualified and records
 * pending upload, plus its project link, a status string and an error message.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class SurveyInfo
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
        /// Status and ErrorMessage have no null handling, so they serialize as null when unset,
        /// while the counts default to 0.
        /// </summary>
        [JsonProperty(PropertyName = "error_msg")]
        public string ErrorMessage { get; set; }
    }
}
