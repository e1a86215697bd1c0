/*
 * Log upload payload with a description, contact details, device facts, Perl details and project
 * URLs; PackageDataAndChecksum fills Checksum and Data from a compressed log file. Unlike the
 * ApiRequest types, it has no action or api_version field.
 */
namespace CAPIDesktop.Models.Json
{
    using Newtonsoft.Json;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class LogUploadApiRequest
    {
        [JsonProperty(PropertyName = "description")]
        public string Description { get; set; }

        [JsonProperty(PropertyName = "admin_email")]
        public string AdminEmail { get; set; }

        [JsonProperty(PropertyName = "contact_info")]
        public string ContactInfo { get; set; }

        [JsonProperty(PropertyName = "device_id")]
        public string DeviceId { get; set; }

        [JsonProperty(PropertyName = "device_os")]
        public string DeviceOS { get; set; }

        /// <summary>
        /// Holds the encoded SHA-256 of the gzip bytes held in Data, so both must be set together
        /// from the same compression pass.
        /// </summary>
        [JsonProperty(PropertyName = "checksum")]
        public string Checksum { get; set; }

        [JsonProperty(PropertyName = "data")]
        public string Data { get; set; }

        [JsonProperty(PropertyName = "app_version")]
        public string AppVersion { get; set; }

        [JsonProperty(PropertyName = "device_model")]
        public string DeviceModel { get; set; }

        [JsonProperty(PropertyName = "device_manufacturer")]
        public string DeviceManufacturer { get; set; }

        [JsonProperty(PropertyName = "device_abis")]
        public string Abis { get; set; }

        /// <summary>
        /// Free space is sent as a string rather than a number, as are the other device fields.
        /// </summary>
        [JsonProperty(PropertyName = "device_free_space")]
        public string FreeSpace { get; set; }

        [JsonProperty(PropertyName = "device_perl_version")]
        public string PerlVersion { get; set; }

        [JsonProperty(PropertyName = "device_perl_install_date")]
        public string PerlInstallDate { get; set; }

        [JsonProperty(PropertyName = "device_perl_dash_v")]
        public string PerlDashV { get; set; }

        /// <summary>
        /// Starts as an empty list, so callers can add URLs without a null check, and the JSON
        /// holds an empty array when none are added.
        /// </summary>
        [JsonProperty(PropertyName = "project_urls")]
        public IList<string> ProjectUrls { get; set; } = new List<string>();
    }
}
