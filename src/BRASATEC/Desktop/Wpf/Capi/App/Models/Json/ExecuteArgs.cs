/*
 * JSON shape carrying an action name, a callback key and its arguments as a single string, which
 * the caller must parse further.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class ExecuteArgs
    {
        [JsonProperty(PropertyName = "action")]
        public string Action { get; set; }

        [JsonProperty(PropertyName = "callbackKey")]
        public string CallbackKey { get; set; }

        [JsonProperty(PropertyName = "args")]
        public string Args { get; set; }
    }
}
