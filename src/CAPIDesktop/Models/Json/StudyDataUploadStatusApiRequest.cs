/*
 * Asks for upload status under action study_data_upload_status, with a version.
 */
using Newtonsoft.Json;

namespace CAPIDesktop.Models.Json
{
    public class StudyDataUploadStatusApiRequest : StudyApiRequest
    {
        [JsonProperty(PropertyName = "version")]
        public string Version { get; set; }

        public override string Action { get; } = "study_data_upload_status";
    }
}
