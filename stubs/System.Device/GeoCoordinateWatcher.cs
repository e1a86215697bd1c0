// Stand-in for System.Device.Location (the location device is hardware, not reached here): the
// watcher reports the position the tester sets in the environment variable CAPI_GEO_POSITION,
// "lat,lon" or "lat,lon,altitude,horizontalAccuracy,verticalAccuracy,course,speed" (invariant
// culture), and reports the service as disabled when the variable is unset or empty.
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace System.Device.Location
{
    public class GeoCoordinateWatcher : IDisposable
    {
        private const string PositionVariable = "CAPI_GEO_POSITION";

        // A device answers a moment after Start, so callers that subscribe right after Start
        // still get the events.
        private static readonly TimeSpan answerDelay = TimeSpan.FromMilliseconds(200);

        private int startCount;

        public GeoCoordinateWatcher(GeoPositionAccuracy desiredAccuracy)
        {
        }

        /// <summary>
        /// Raised on a background thread.
        /// </summary>
        public event EventHandler<GeoPositionStatusChangedEventArgs> StatusChanged;

        /// <summary>
        /// Raised on a background thread.
        /// </summary>
        public event EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>> PositionChanged;

        /// <summary>
        /// Reads CAPI_GEO_POSITION now (a malformed value throws FormatException) and reports it
        /// shortly after on a background thread.
        /// </summary>
        public void Start(bool suppressPermissionPrompt)
        {
            var position = ReadPosition();
            // Stop and Dispose bump the count, so an answer from an earlier Start is dropped.
            var start = Interlocked.Increment(ref startCount);
            Task.Delay(answerDelay).ContinueWith(_ => Answer(start, position));
        }

        public void Stop()
        {
            Interlocked.Increment(ref startCount);
        }

        public void Dispose()
        {
            Stop();
        }

        private void Answer(int start, GeoCoordinate position)
        {
            if (start != Volatile.Read(ref startCount))
            {
                return;
            }
            if (position == null)
            {
                StatusChanged?.Invoke(this, new GeoPositionStatusChangedEventArgs(GeoPositionStatus.Disabled));
                return;
            }
            StatusChanged?.Invoke(this, new GeoPositionStatusChangedEventArgs(GeoPositionStatus.Ready));
            if (start == Volatile.Read(ref startCount))
            {
                PositionChanged?.Invoke(this, new GeoPositionChangedEventArgs<GeoCoordinate>(
                    new GeoPosition<GeoCoordinate>(position)));
            }
        }

        private static GeoCoordinate ReadPosition()
        {
            var text = Environment.GetEnvironmentVariable(PositionVariable);
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            var parts = text.Split(',');
            if (parts.Length != 2 && parts.Length != 7)
            {
                throw new FormatException(
                    $"{PositionVariable} must be \"lat,lon\" or \"lat,lon,altitude,horizontalAccuracy,verticalAccuracy,course,speed\", not \"{text}\".");
            }
            var values = new double[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                {
                    throw new FormatException($"{PositionVariable} holds \"{parts[i]}\", which is not a number.");
                }
            }
            var position = new GeoCoordinate { Latitude = values[0], Longitude = values[1] };
            if (values.Length == 7)
            {
                position.Altitude = values[2];
                position.HorizontalAccuracy = values[3];
                position.VerticalAccuracy = values[4];
                position.Course = values[5];
                position.Speed = values[6];
            }
            return position;
        }
    }
}
