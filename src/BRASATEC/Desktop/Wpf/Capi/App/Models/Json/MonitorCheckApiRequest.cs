/*
 * Study request with the action "monitor_check" that sends a monitor id under "mid", the same JSON
 * name StudyDataUploadApiResponse reads.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class MonitorCheckApiRequest : StudyApiRequest
    {
        [JsonProperty(PropertyName = "mid")]
        public string MonitorId { get; set; }

        public override string Action { get; } = "monitor_check";
    }
}
