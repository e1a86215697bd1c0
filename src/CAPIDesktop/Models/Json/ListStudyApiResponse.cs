/*
 * Maps a study's name and path from the server's JSON.
 */
using Newtonsoft.Json;

namespace CAPIDesktop.Models.Json
{
    public class ListStudyApiResponse
    {
        [JsonProperty(PropertyName = "study_name")]
        public string StudyName { get; set; }

        [JsonProperty(PropertyName = "study_path")]
        public string StudyPath { get; set; }
    }
}
