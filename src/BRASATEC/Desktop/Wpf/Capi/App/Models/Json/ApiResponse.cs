/*
 * Common response fields read from the server JSON: a success flag taken from "result", an error
 * string and the echoed action name.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class ApiResponse
    {
        [JsonProperty(PropertyName = "result")]
        public bool IsSuccess { get; set; }

        [JsonProperty(PropertyName = "error")]
        public string Error { get; set; }

        [JsonProperty(PropertyName = "action")]
        public string Action { get; set; }
    }
}
