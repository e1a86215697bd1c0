/*
 * Holds a log level and message read from JSON under "level" and "message".
 */
using Newtonsoft.Json;

namespace CAPIDesktop.Models.Json
{
    public class LogMessageArgs
    {
        [JsonProperty(PropertyName = "level")]
        public JavaScriptLogLevel LogLevel { get; set; }

        [JsonProperty(PropertyName = "message")]
        public string Message { get; set; }
    }
}
