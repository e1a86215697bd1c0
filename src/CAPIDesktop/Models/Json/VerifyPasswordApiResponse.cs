/*
 * Adds the server's "match" result to the common reply.
 */
using Newtonsoft.Json;

namespace CAPIDesktop.Models.Json
{
    public class VerifyPasswordApiResponse : ApiResponse
    {
        [JsonProperty(PropertyName = "match")]
        public bool IsMatch { get; set; }
    }
}
