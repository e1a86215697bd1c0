/*
 * Adds the study's path and name to the base request for every study-scoped action.
 */
using Newtonsoft.Json;

namespace CAPIDesktop.Models.Json
{
    public abstract class StudyApiRequest : ApiRequest
    {
        [JsonProperty(PropertyName = "study_path")]
        public string StudyPath { get; set; }

        [JsonProperty(PropertyName = "study_name")]
        public string StudyName { get; set; }
    }
}
