/*
 * Abstract base for requests that carry a piece of study data: offset, checksum, length, payload,
 * finalize flag, and a SQLite header with its checksum.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public abstract class StudyDataApiRequest : StudyApiRequest
    {
        [JsonProperty(PropertyName = "offset", NullValueHandling = NullValueHandling.Ignore)]
        public long? Offset { get; set; }

        [JsonProperty(PropertyName = "checksum", NullValueHandling = NullValueHandling.Ignore)]
        public string Checksum { get; set; }

        /// <summary>
        /// Length is the only non-nullable field here, so it is always sent, as 0 when unset; all
        /// the other fields are left out while null.
        /// </summary>
        [JsonProperty(PropertyName = "length")]
        public long Length { get; set; }

        [JsonProperty(PropertyName = "data", NullValueHandling = NullValueHandling.Ignore)]
        public string Data { get; set; }

        [JsonProperty(PropertyName = "finalize", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Finalize { get; set; }

        [JsonProperty(PropertyName = "sqlite_header", NullValueHandling = NullValueHandling.Ignore)]
        public string SqliteHeader { get; set; }

        [JsonProperty(PropertyName = "sqlite_header_checksum", NullValueHandling = NullValueHandling.Ignore)]
        public string SqliteHeaderChecksum { get; set; }
    }
}
