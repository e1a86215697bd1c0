/*
 * Chunked data request with the action "study_backup", adding a removal backup value, a "last"
 * flag, a final length and a version.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class StudyBackupApiRequest : StudyDataApiRequest
    {
        [JsonProperty(PropertyName = "removal_backup", NullValueHandling = NullValueHandling.Ignore)]
        public long? RemovalBackup { get; set; }

        /// <summary>
        /// Unlike the nullable fields, Last is always serialized, as false when unset; Version is
        /// written as null when unset.
        /// </summary>
        [JsonProperty(PropertyName = "last")]
        public bool Last { get; set; }

        [JsonProperty(PropertyName = "final_length", NullValueHandling = NullValueHandling.Ignore)]
        public long? FinalLength { get; set; }

        [JsonProperty(PropertyName = "version")]
        public string Version { get; set; }

        public override string Action { get; } = "study_backup";
    }
}
