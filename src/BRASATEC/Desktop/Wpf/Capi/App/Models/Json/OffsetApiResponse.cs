/*
 * Base response plus a 64-bit offset read from "offset"; a missing value deserializes as zero.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class OffsetApiResponse : ApiResponse
    {
        [JsonProperty(PropertyName = "offset")]
        public long Offset { get; set; }
    }
}
