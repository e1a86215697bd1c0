/*
 * Maps a device's description onto string properties, with Json.NET pairing each one with a
 * snake_case JSON key such as device_id.
 */
using Newtonsoft.Json;

namespace CAPIDesktop.Models.Json
{
    public class AboutDeviceInfo
    {
        [JsonProperty(PropertyName = "capi_version")]
        public string CapiVersion { get; set; }

        [JsonProperty(PropertyName = "device_id")]
        public string DeviceId { get; set; }

        [JsonProperty(PropertyName = "device_os")]
        public string DeviceOS { get; set; }

        [JsonProperty(PropertyName = "device_sdk")]
        public string DeviceSdk { get; set; }

        [JsonProperty(PropertyName = "device_model")]
        public string DeviceModel { get; set; }

        [JsonProperty(PropertyName = "device_manufacturer")]

        public string DeviceManufacturer { get; set; }

        /// <summary>
        /// Free space is stored as a string, not a number.
        /// </summary>
        [JsonProperty(PropertyName = "device_freespace")]

        public string DeviceFreeSpace { get; set; }

        /// <summary>
        /// ABIs are held in one string rather than in a collection.
        /// </summary>
        [JsonProperty(PropertyName = "device_abis")]

        public string DeviceAbis { get; set; }
    }
}
