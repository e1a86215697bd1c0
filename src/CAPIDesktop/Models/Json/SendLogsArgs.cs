/*
 * Holds the three user-entered log upload strings, each under the same JSON key that
 * LogUploadApiRequest uses, so one JSON object can fill either type.
 */
namespace CAPIDesktop.Models.Json
{
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Page fields copied into LogUploadApiRequest before sending.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class SendLogsArgs
    {
        /// <summary>
        /// Any of these strings is null unless set.
        /// </summary>
        [JsonProperty(PropertyName = "description")]
        public string Description { get; set; }

        [JsonProperty(PropertyName = "admin_email")]
        public string AdminEmail { get; set; }

        [JsonProperty(PropertyName = "contact_info")]
        public string ContactInfo { get; set; }
    }
}
