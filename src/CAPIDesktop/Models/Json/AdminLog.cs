/*
 * One admin log entry read from JSON, with a ToString that writes each field as its own "Name =
 * value" line.
 */
namespace CAPIDesktop.Models.Json
{
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;
    using System.Text;

    [ExcludeFromCodeCoverage]
    public class AdminLog
    {
        [JsonProperty(PropertyName = "time")]
        public string Time { get; set; }

        [JsonProperty(PropertyName = "message")]
        public string Message { get; set; }

        [JsonProperty(PropertyName = "system_error")]
        public string SystemError { get; set; }

        [JsonProperty(PropertyName = "form_input")]
        public string FormInput { get; set; }

        [JsonProperty(PropertyName = "brasatec_version")]
        public string BrasatecVersion { get; set; }

        /// <summary>
        /// Non-nullable, so a missing "error_number" reads as 0.
        /// </summary>
        [JsonProperty(PropertyName = "error_number")]
        public int ErrorNumber { get; set; }

        /// <summary>
        /// Null fields print as an empty value, for example "SystemError = ", and AppendLine ends
        /// every line with a newline, the last one included.
        /// </summary>
        public override string ToString()
        {
            var result = new StringBuilder();
            result.AppendLine($"{nameof(Time)} = {this.Time}");
            result.AppendLine($"{nameof(Message)} = {this.Message}");
            result.AppendLine($"{nameof(SystemError)} = {this.SystemError}");
            result.AppendLine($"{nameof(FormInput)} = {this.FormInput}");
            result.AppendLine($"{nameof(BrasatecVersion)} = {this.BrasatecVersion}");
            result.AppendLine($"ErrorNumber = {ErrorNumber}");

            return result.ToString();
        }
    }
}
