/*
 * Log request carrying a JavaScriptLogLevel under "level" and the message text under "message".
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class LogMessageArgs
    {
        [JsonProperty(PropertyName = "level")]
        public JavaScriptLogLevel LogLevel { get; set; }

        [JsonProperty(PropertyName = "message")]
        public string Message { get; set; }
    }
}
