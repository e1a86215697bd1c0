// Stand-in for System.Device.Location (the location device is hardware, not reached here): the
// position types the app reads and serializes for the page.
namespace System.Device.Location
{
    public enum GeoPositionAccuracy
    {
        Default,
        High
    }

    public enum GeoPositionStatus
    {
        Ready,
        Initializing,
        NoData,
        Disabled
    }

    /// <summary>
    /// A position; values not known are NaN. The property names are serialized to JSON for the
    /// page.
    /// </summary>
    public class GeoCoordinate
    {
        public double Latitude { get; set; } = double.NaN;

        public double Longitude { get; set; } = double.NaN;

        public double Altitude { get; set; } = double.NaN;

        public double HorizontalAccuracy { get; set; } = double.NaN;

        public double VerticalAccuracy { get; set; } = double.NaN;

        public double Course { get; set; } = double.NaN;

        public double Speed { get; set; } = double.NaN;

        public bool IsUnknown => double.IsNaN(Latitude) || double.IsNaN(Longitude);
    }

    public class GeoPosition<T>
    {
        public GeoPosition(T location)
        {
            Location = location;
        }

        public T Location { get; }
    }

    public class GeoPositionChangedEventArgs<T> : EventArgs
    {
        public GeoPositionChangedEventArgs(GeoPosition<T> position)
        {
            Position = position;
        }

        public GeoPosition<T> Position { get; }
    }

    public class GeoPositionStatusChangedEventArgs : EventArgs
    {
        public GeoPositionStatusChangedEventArgs(GeoPositionStatus status)
        {
            Status = status;
        }

        public GeoPositionStatus Status { get; }
    }
}
