/*
 * Domain settings whose constructor fills in defaults: a new random GUID string as device id, any
 * network connection, sync turned on and a one-minute sync timeout.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Domain
{
    using System;

    internal class Settings
    {
        public Settings()
        {
            this.DeviceId = Guid.NewGuid().ToString();
            this.NetworkConnection = NetworkConnection.Any;
            this.SyncIsEnabled = true;
            this.SyncTimeoutMinutes = 1;
        }

        public string DeviceId { get; set; }

        public NetworkConnection NetworkConnection { get; set; }

        public bool SyncIsEnabled { get; set; }

        public int SyncTimeoutMinutes { get; set; }
    }
}
