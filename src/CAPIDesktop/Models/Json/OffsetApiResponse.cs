/*
 * Adds a 64-bit offset to the common reply.
 */
using Newtonsoft.Json;

namespace CAPIDesktop.Models.Json
{
    public class OffsetApiResponse : ApiResponse
    {
        [JsonProperty(PropertyName = "offset")]
        public long Offset { get; set; }
    }
}
