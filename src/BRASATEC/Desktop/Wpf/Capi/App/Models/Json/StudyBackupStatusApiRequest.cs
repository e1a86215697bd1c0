/*
 * Status query with the action "study_backup_status" that carries the inherited data fields plus
 * an optional removal backup value and a version string; a null removal backup is left out of the
 * JSON.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class StudyBackupStatusApiRequest : StudyDataApiRequest
    {
        [JsonProperty(PropertyName = "removal_backup", NullValueHandling = NullValueHandling.Ignore)]
        public long? RemovalBackup { get; set; }

        [JsonProperty(PropertyName = "version")]
        public string Version { get; set; }

        public override string Action { get; } = "study_backup_status";
    }
}
