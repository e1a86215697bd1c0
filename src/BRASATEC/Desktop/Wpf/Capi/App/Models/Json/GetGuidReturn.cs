/*
 * Holds a call id and a guid string; the call id uses the same "callId" name as GetGuidArgs.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class GetGuidReturn
    {
        [JsonProperty(PropertyName = "callId")]
        public string CallId { get; set; }

        [JsonProperty(PropertyName = "guid")]
        public string Guid { get; set; }
    }
}
