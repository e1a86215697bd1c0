/*
 * Base response plus a finished flag read from "finished" for monitor check replies.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class MonitorCheckApiResponse : ApiResponse
    {
        [JsonProperty(PropertyName = "finished")]
        public bool IsFinished { get; set; }
    }
}
