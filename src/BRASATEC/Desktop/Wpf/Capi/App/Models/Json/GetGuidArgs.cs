/*
 * Carries only a call id under "callId", which GetGuidReturn also carries next to a guid.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class GetGuidArgs
    {
        [JsonProperty(PropertyName = "callId")]
        public string CallId { get; set; }
    }
}
