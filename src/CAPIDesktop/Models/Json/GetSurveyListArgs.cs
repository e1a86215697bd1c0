/*
 * Reads the "manual_save" flag into ShouldSync.
 */
using Newtonsoft.Json;

namespace CAPIDesktop.Models.Json
{
    public class GetSurveyListArgs
    {
        [JsonProperty(PropertyName = "manual_save")]
        public bool ShouldSync { get; set; }
    }
}
