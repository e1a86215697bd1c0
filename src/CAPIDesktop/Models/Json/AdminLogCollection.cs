/*
 * Base response plus the admin log entries read from "items"; the list is null if that key is
 * absent.
 */
namespace CAPIDesktop.Models.Json
{
    using Newtonsoft.Json;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class AdminLogCollection : ApiResponse
    {
        [JsonProperty(PropertyName = "items")]
        public IEnumerable<AdminLog> Items { get; set; }
    }
}
