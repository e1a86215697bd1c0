/*
 * Extends the common reply with a finished flag and a password offset kept as a string.
 */
using Newtonsoft.Json;

namespace CAPIDesktop.Models.Json
{
    public class ApplyChangesApiResponse : ApiResponse
    {
        [JsonProperty(PropertyName = "finished")]
        public bool IsFinished { get; set; }

        [JsonProperty(PropertyName = "password_offset")]
        public string PasswordOffset { get; set; }
    }
}
