/*
 * Adds data-transfer fields to study requests: offset, checksum, length, a data payload, a
 * finalize flag and a sqlite header with its checksum. All of them except Length are omitted from
 * the JSON when null, so one subclass can send only the fields a given step needs.
 */
using Newtonsoft.Json;

namespace CAPIDesktop.Models.Json
{
    public abstract class StudyDataApiRequest : StudyApiRequest
    {
        [JsonProperty(PropertyName = "offset", NullValueHandling = NullValueHandling.Ignore)]
        public long? Offset { get; set; }

        [JsonProperty(PropertyName = "checksum", NullValueHandling = NullValueHandling.Ignore)]
        public string Checksum { get; set; }

        /// <summary>
        /// Not nullable, so it is always sent, as 0 when never assigned.
        /// </summary>
        [JsonProperty(PropertyName = "length")]
        public long Length { get; set; }

        [JsonProperty(PropertyName = "data", NullValueHandling = NullValueHandling.Ignore)]
        public string Data { get; set; }

        /// <summary>
        /// Nullable so that an unset value leaves the key out instead of sending false.
        /// </summary>
        [JsonProperty(PropertyName = "finalize", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Finalize { get; set; }

        [JsonProperty(PropertyName = "sqlite_header", NullValueHandling = NullValueHandling.Ignore)]
        public string SqliteHeader { get; set; }

        [JsonProperty(PropertyName = "sqlite_header_checksum", NullValueHandling = NullValueHandling.Ignore)]
        public string SqliteHeaderChecksum { get; set; }
    }
}
