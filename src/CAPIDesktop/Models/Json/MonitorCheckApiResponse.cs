/*
 * Adds a finished flag to the common reply.
 */
using Newtonsoft.Json;

namespace CAPIDesktop.Models.Json
{
    public class MonitorCheckApiResponse : ApiResponse
    {
        [JsonProperty(PropertyName = "finished")]
        public bool IsFinished { get; set; }
    }
}
