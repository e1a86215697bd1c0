/*
 * Extends the base response with a finished flag and a password offset string, both read from the
 * JSON.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class ApplyChangesApiResponse : ApiResponse
    {
        [JsonProperty(PropertyName = "finished")]
        public bool IsFinished { get; set; }

        [JsonProperty(PropertyName = "password_offset")]
        public string PasswordOffset { get; set; }
    }
}
