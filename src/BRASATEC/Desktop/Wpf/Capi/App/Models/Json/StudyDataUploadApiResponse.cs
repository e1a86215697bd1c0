/*
 * Base response plus a monitor id read from "mid", the same JSON name MonitorCheckApiRequest
 * sends.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class StudyDataUploadApiResponse : ApiResponse
    {
        [JsonProperty(PropertyName = "mid")]
        public string MonitorId { get; set; }
    }
}
