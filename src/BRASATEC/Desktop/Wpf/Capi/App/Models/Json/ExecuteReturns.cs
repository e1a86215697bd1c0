/*
 * Pairs a callback key with a data string; the key uses the same "callbackKey" name as
 * ExecuteArgs.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class ExecuteReturns
    {
        [JsonProperty(PropertyName = "callbackKey")]
        public string CallbackKey { get; set; }

        [JsonProperty(PropertyName = "data")]
        public string Data { get; set; }
    }
}
