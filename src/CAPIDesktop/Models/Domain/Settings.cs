/*
 * Holds device settings with defaults: sync on, any network connection, one-minute sync timeout.
 */
using System;

namespace CAPIDesktop.Models.Domain
{
    public class Settings
    {
        private string deviceId;

        // Device ID cannot be null.
        public string DeviceId
        {
            // Lazily creates a GUID on first read when unset, so even after being set to null the
            // getter returns a fresh non-null id.
            get => deviceId ?? (deviceId = Guid.NewGuid().ToString());
            set => deviceId = value;
        }

        public bool SyncIsEnabled { get; set; }
        public NetworkConnection NetworkConnection { get; set; }
        public int SyncTimeoutMinutes { get; set; }

        public Settings()
        {
            NetworkConnection = NetworkConnection.Any;
            SyncIsEnabled = true;
            SyncTimeoutMinutes = 1;
        }
    }
}
