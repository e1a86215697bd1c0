/*
 * Carries the auto-sync, cellular and sync timeout values that a settings save receives.
 */
using Newtonsoft.Json;

namespace CAPIDesktop.Models.Json
{
    public class SaveSettingsArgs
    {
        [JsonProperty(PropertyName = "auto_sync")]
        public bool IsAutoSync { get; set; }

        [JsonProperty(PropertyName = "cellular")]
        public bool IsCellular { get; set; }

        [JsonProperty(PropertyName = "sync_timeout_minutes")]
        public int SyncTimeoutMinutes { get; set; }
    }
}
