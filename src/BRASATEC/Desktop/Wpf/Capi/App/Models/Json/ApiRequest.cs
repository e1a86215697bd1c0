/*
 * Base for API request bodies serialized with Json.NET: each request carries the device id and OS,
 * a fixed API version and an action name that each subclass supplies as a constant.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using BRASATEC.Desktop.Wpf.Capi.App.Utils;
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public abstract class ApiRequest
    {
        [JsonProperty(PropertyName = "device_id")]
        public string DeviceId { get; set; }

        [JsonProperty(PropertyName = "device_os")]
        public string DeviceOS { get; set; }

        [JsonProperty(PropertyName = "api_version")]
        public int ApiVersion { get; } = UtilConstants.CapiApiVersion;

        /// <summary>
        /// Left out of the JSON entirely when null, rather than sent as a null value.
        /// </summary>
        [JsonProperty(PropertyName = "password", NullValueHandling = NullValueHandling.Ignore)]
        public string Password { get; set; }

        [JsonProperty(PropertyName = "action")]
        public abstract string Action { get; }

        public override string ToString()
        {
            // Serializes the runtime type, so subclass properties appear alongside these base
            // fields in one JSON object.
            return JsonConvert.SerializeObject(this);
        }
    }
}
