using Newtonsoft.Json;

namespace CAPIDesktop.Models.Json
{
    /// <summary>
    /// Argument that names one survey by its ID.
    /// </summary>
    public class SurveyIdArgs
    {
        [JsonProperty(PropertyName = "survey_id")]
        public string SurveyId { get; set; }
    }
}
