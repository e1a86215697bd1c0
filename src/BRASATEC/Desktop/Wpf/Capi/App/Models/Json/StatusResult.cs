/*
 * Status report whose status string is always written, with an optional progress value and link.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class StatusResult
    {
        [JsonProperty(PropertyName = "status")]
        public string Status { get; set; }

        /// <summary>
        /// Omitted from the JSON when null, as is Link below, so a status-only result serializes
        /// with just "status".
        /// </summary>
        [JsonProperty(PropertyName = "progress_value", NullValueHandling = NullValueHandling.Ignore)]
        public double? ProgressValue { get; set; }

        [JsonProperty(PropertyName = "link", NullValueHandling = NullValueHandling.Ignore)]
        public string Link { get; set; }
    }
}
