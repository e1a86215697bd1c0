/*
 * Reply status for the caller; ProgressValue and Link are dropped from the JSON when null, so a
 * bare status such as enter_password serializes as just {"status":"enter_password"}.
 */
using Newtonsoft.Json;

namespace CAPIDesktop.Models.Json
{
    public class StatusResult
    {
        [JsonProperty(PropertyName = "status")]
        public string Status { get; set; }

        [JsonProperty(PropertyName = "progress_value", NullValueHandling = NullValueHandling.Ignore)]
        public double? ProgressValue { get; set; }

        [JsonProperty(PropertyName = "link", NullValueHandling = NullValueHandling.Ignore)]
        public string Link { get; set; }
    }
}
