/*
 * Adds the monitor id returned under "mid" to the common reply.
 */
using Newtonsoft.Json;

namespace CAPIDesktop.Models.Json
{
    public class StudyDataUploadApiResponse : ApiResponse
    {
        [JsonProperty(PropertyName = "mid")]
        public string MonitorId { get; set; }
    }
}
