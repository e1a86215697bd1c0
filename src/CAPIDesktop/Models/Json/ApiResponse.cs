/*
 * Common reply fields: a success flag read from "result", an error text and the action echoed
 * back.
 */
using Newtonsoft.Json;

namespace CAPIDesktop.Models.Json
{
    public class ApiResponse
    {
        [JsonProperty(PropertyName = "result")]
        public bool IsSuccess { get; set; }

        [JsonProperty(PropertyName = "error")]
        public string Error { get; set; }

        [JsonProperty(PropertyName = "action")]
        public string Action { get; set; }
    }
}
