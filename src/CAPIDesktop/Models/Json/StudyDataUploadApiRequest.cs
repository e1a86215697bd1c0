/*
 * Upload request with action study_data_upload that adds a version string to the data fields.
 */
using Newtonsoft.Json;

namespace CAPIDesktop.Models.Json
{
    public class StudyDataUploadApiRequest : StudyDataApiRequest
    {
        [JsonProperty(PropertyName = "version")]
        public string Version { get; set; }

        public override string Action { get; } = "study_data_upload";
    }
}
