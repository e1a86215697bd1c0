/*
 * Status query with action study_backup_status that sends the same optional removal_backup and
 * version as the backup request.
 */
using Newtonsoft.Json;

namespace CAPIDesktop.Models.Json
{
    public class StudyBackupStatusApiRequest : StudyDataApiRequest
    {
        [JsonProperty(PropertyName = "removal_backup", NullValueHandling = NullValueHandling.Ignore)]
        public long? RemovalBackup { get; set; }

        [JsonProperty(PropertyName = "version")]
        public string Version { get; set; }

        public override string Action { get; } = "study_backup_status";

    }
}
