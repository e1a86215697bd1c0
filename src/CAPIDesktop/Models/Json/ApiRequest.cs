/*
 * Base for JSON request bodies sent to the project server; ToString serializes the object with
 * Newtonsoft using the snake_case names below, and each subclass supplies its own Action string.
 */
using CAPIDesktop.Utils;
using Newtonsoft.Json;

namespace CAPIDesktop.Models.Json
{
    public abstract class ApiRequest
    {
        [JsonProperty(PropertyName = "device_id")]
        public string DeviceId { get; set; }

        [JsonProperty(PropertyName = "api_version")]
        public int ApiVersion { get; } = UtilConstants.CapiApiVersion;

        [JsonProperty(PropertyName = "device_os")]
        public string DeviceOS { get; set; }

        /// <summary>
        /// Omitted from the JSON when null, so requests without a password carry no password key.
        /// </summary>
        [JsonProperty(PropertyName = "password", NullValueHandling = NullValueHandling.Ignore)]
        public string Password { get; set; }

        [JsonProperty(PropertyName = "action")]
        public abstract string Action { get; }

        public override string ToString() => JsonConvert.SerializeObject(this);
    }
}
