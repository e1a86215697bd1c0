/*
 * Backup request with action study_backup; it adds a version string and a last flag, which are
 * always sent, to the data request fields.
 */
using Newtonsoft.Json;

namespace CAPIDesktop.Models.Json
{
    public class StudyBackupApiRequest : StudyDataApiRequest
    {
        /// <summary>
        /// Sent only when set; null leaves "removal_backup" out of the JSON entirely.
        /// </summary>
        [JsonProperty(PropertyName = "removal_backup", NullValueHandling = NullValueHandling.Ignore)]
        public long? RemovalBackup { get; set; }

        [JsonProperty(PropertyName = "last")]
        public bool Last { get; set; }

        /// <summary>
        /// Sent only when set, like RemovalBackup.
        /// </summary>
        [JsonProperty(PropertyName = "final_length", NullValueHandling = NullValueHandling.Ignore)]
        public long? FinalLength { get; set; }

        [JsonProperty(PropertyName = "version")]
        public string Version { get; set; }

        public override string Action { get; } = "study_backup";
    }
}
