/*
 * Study request with action monitor_check that sends a monitor id under "mid".
 */
using Newtonsoft.Json;

namespace CAPIDesktop.Models.Json
{
    public class MonitorCheckApiRequest : StudyApiRequest
    {
        [JsonProperty(PropertyName = "mid")]
        public string MonitorId { get; set; }

        public override string Action { get; } = "monitor_check";
    }
}
