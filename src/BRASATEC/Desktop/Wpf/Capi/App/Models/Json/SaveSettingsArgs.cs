/*
 * Three settings values: an auto sync flag, a cellular flag and a sync timeout in minutes; unlike
 * Settings, the network choice is a plain bool here.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class SaveSettingsArgs
    {
        [JsonProperty(PropertyName = "auto_sync")]
        public bool IsAutoSync { get; set; }

        [JsonProperty(PropertyName = "cellular")]
        public bool IsCellular { get; set; }

        [JsonProperty(PropertyName = "sync_timeout_minutes")]
        public int SyncTimeoutMinutes { get; set; }
    }
}
