/*
 * Base response plus a match flag read from "match".
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class VerifyPasswordApiResponse : ApiResponse
    {
        [JsonProperty(PropertyName = "match")]
        public bool IsMatch { get; set; }
    }
}
