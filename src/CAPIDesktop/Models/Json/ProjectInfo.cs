/*
 * Pairs a project link with its count of records pending upload.
 */
using Newtonsoft.Json;

namespace CAPIDesktop.Models.Json
{
    public class ProjectInfo
    {
        [JsonProperty(PropertyName = "link")]
        public string ProjectLink { get; set; }

        [JsonProperty(PropertyName = "records_pending_upload")]
        public int RecordsPendingUpload { get; set; }
    }
}
