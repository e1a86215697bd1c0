/*
 * Gets one position from the Windows location API and turns the watcher's events into an awaitable
 * result. A timeout, a Disabled status and the first known position race to complete the same task
 * source. Whichever comes first decides whether the caller gets a coordinate or a
 * GeoLocationException.
 */
using System;
using System.Device.Location;
using System.Threading;
using System.Threading.Tasks;
using CAPIDesktop.Interfaces;

namespace CAPIDesktop.Utils
{
    public class GeoLocationProvider : IGeoLocationProvider
    {
        public async Task<GeoCoordinate> GetGeoLocationAsync(GeoPositionAccuracy desiredAccuracy, TimeSpan timeout)
        {
            using (var watcher = new GeoCoordinateWatcher(desiredAccuracy))
            using (var cancellationSource = new CancellationTokenSource(timeout))
            {
                // Every completion path takes this lock and checks completion first, because a
                // second SetResult or SetException on the same task source throws.
                object watcherLock = new object();
                var taskSource = new TaskCompletionSource<GeoCoordinate>();
                // Fires when the timeout elapses and fails the task with Timeout if no position or
                // Disabled status has completed it yet.
                cancellationSource.Token.Register(() =>
                {
                    lock (watcherLock)
                    {
                        if (!taskSource.Task.IsCompleted)
                        {
                            CapiTrace.WriteWarning($"{nameof(GeoLocationProvider)} - " +
                                $"Getting location timed out after {timeout}.");
                            taskSource.SetException(new GeoLocationException(
                                 PositionErrorCode.Timeout, "Getting location timed out."));
                        }
                    }
                });

                // Permission issues/location services disabled.
                watcher.StatusChanged += (sender, e) =>
                {
                    lock (watcherLock)
                    {
                        if (!taskSource.Task.IsCompleted && !taskSource.Task.IsFaulted
                            && e.Status == GeoPositionStatus.Disabled)
                        {
                            CapiTrace.WriteWarning($"{nameof(GeoLocationProvider)} - " +
                                "Location services are disabled on this device.");
                            taskSource.SetException(new GeoLocationException(
                                PositionErrorCode.PositionUnavailable, "Location services are disabled on this device."));
                        }
                    }
                };

                // Position found
                watcher.PositionChanged += (sender, e) =>
                {
                    lock (watcherLock)
                    {
                        // Readings with an unknown location are skipped, so the watcher keeps
                        // waiting. The watcher is stopped before the result is set, so no further
                        // readings arrive.
                        if (!taskSource.Task.IsCompleted && !taskSource.Task.IsFaulted
                        && !e.Position.Location.IsUnknown)
                        {
                            CapiTrace.WriteInfo($"{nameof(GeoLocationProvider)} - " +
                                "Position information found.");
                            watcher.Stop();
                            taskSource.SetResult(e.Position.Location);
                        }
                    }
                };

                // Started once the handlers are attached, so events raised at once are not missed.
                // Permission prompts are suppressed; a disabled service is reported through
                // StatusChanged instead.
                watcher.Start(suppressPermissionPrompt: true);

                // Awaiting inside the using blocks keeps the watcher and timeout source alive
                // until the task completes and then disposes both. This also ends watching after a
                // timeout or a Disabled status.
                return await taskSource.Task;
            }
        }
    }
}
