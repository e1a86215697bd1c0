/*
 * Injects a script into each new browser script context that replaces
 * navigator.geolocation.getCurrentPosition with a host-backed version. The script asks the host
 * for a callback key through window.external.GetGuid, stores the success and error callbacks under
 * that key, then calls window.external.GetLocation with the key, the high-accuracy flag and the
 * timeout. The host answers by calling the script's CallbackFromCs with the key, a success flag
 * and a JSON string, which is turned into Position or PositionError objects. The entry is deleted
 * on that reply, so each key is answered once. Of the three handler methods, only context creation
 * does any work.
 */
using CefSharp;

namespace CAPIDesktop.Utils
{
    /// <summary>
    /// CefSharp calls these methods as script contexts are created and released, and as the focused
    /// DOM node changes.
    /// </summary>
    public class GeoLocationOverrideRenderProcessMessageHandler : IRenderProcessMessageHandler
    {
        /// <summary>
        /// Example: getCurrentPosition(ok, fail, {timeout: 5000}) sends GetLocation(key, false,
        /// 5000), and a call with no args sends false and 0. A success reply maps Latitude,
        /// Longitude, Altitude, HorizontalAccuracy, Course, Speed and VerticalAccuracy into
        /// Coordinates. A Speed of 0 or null sets heading to NaN. An error reply's code and message
        /// become a PositionError, whose code falls back to null and message to an empty string.
        /// </summary>
        public void OnContextCreated(IWebBrowser browserControl, IBrowser browser, IFrame frame)
        {
            // Replaces navigator.geolocation.getCurrentPosition so location comes from the host
            // through window.external instead of the browser.
            var script = @"
var Coordinates = function(lat, lng, alt, acc, head, vel, altacc)
{
    this.latitude = lat;
    this.longitude = lng;
    this.accuracy = acc;
    this.altitude = (alt !== undefined ? alt : null);
    this.heading = (head !== undefined ? head : null);
    this.speed = (vel !== undefined ? vel : null);
    if (this.speed === 0 || this.speed === null)
    {
        this.heading = NaN;
    }
    this.altitudeAccuracy = (altacc !== undefined) ? altacc : null;
};

var Position = function(coords, timestamp)
{
    if (coords)
    {
        this.coords = new Coordinates(coords.latitude, coords.longitude, coords.altitude, coords.accuracy, coords.heading, coords.speed, coords.altitudeAccuracy);
    }
    else
    {
        this.coords = new Coordinates();
    }
    this.timestamp = (timestamp !== undefined) ? timestamp : new Date().getTime();
};

var PositionError = function(code, message)
{
    this.code = code || null;
    this.message = message || '';
};

PositionError.prototype.PERMISSION_DENIED = PositionError.PERMISSION_DENIED = 1;
PositionError.prototype.POSITION_UNAVAILABLE = PositionError.POSITION_UNAVAILABLE = 2;
PositionError.prototype.TIMEOUT = PositionError.TIMEOUT = 3;

var BrasatecGeolocation = (function ()
{
    function BrasatecGeolocation() { }

    BrasatecGeolocation.callbacks = {};

    BrasatecGeolocation.GetLocation = function GetLocation(success, error, args)
    {
        window.external.GetGuid().then(function (callbackKey)
        {
            BrasatecGeolocation.callbacks[callbackKey] = { success: success, error: error };

            // Input validation/defaults.
            var enableHighAccuracy = false;
            var timeout = 0;
            if (args !== undefined)
            {
                enableHighAccuracy = args.enableHighAccuracy !== undefined && args.enableHighAccuracy;
                timeout = args.timeout !== undefined ? args.timeout : 0;
            }
            // Execute.
            window.external.GetLocation(callbackKey, enableHighAccuracy, timeout);
        });
    };

    BrasatecGeolocation.CallbackFromCs = function CallbackFromCs(callbackKey, isSuccess, resultString)
    {
        var callbackSet = BrasatecGeolocation.callbacks[callbackKey];
        delete BrasatecGeolocation.callbacks[callbackKey];
        if (isSuccess)
        {
            if (callbackSet.success !== undefined)
            {
                // Marshal to JavaScript Position object.
                var csPosition = JSON.parse(resultString);
                var coords = new Coordinates(csPosition.Latitude, csPosition.Longitude, csPosition.Altitude, csPosition.HorizontalAccuracy, csPosition.Course, csPosition.Speed, csPosition.VerticalAccuracy);
                var position = new Position(coords);
                callbackSet.success(position);
            }
        }
        else
        {
            if (callbackSet.error !== undefined)
            {
                // Marshal to JavaScript PositionError object.
                var csPositionError = JSON.parse(resultString);
                var positionError = new PositionError(csPositionError.code, csPositionError.message);
                callbackSet.error(positionError);
            }
        }
    };
    return BrasatecGeolocation;
})();

(function ()
{
    navigator.geolocation.getCurrentPosition = function getCurrentPosition(success, error, args)
    {
        BrasatecGeolocation.GetLocation(success, error, args);
    }
})();";
            // Runs in every new script context so each frame gets the override before page code
            // uses geolocation.
            frame.ExecuteJavaScriptAsync(script, "about:blank", 1);
        }

        /// <summary>
        /// Does nothing, because the pending callback table lives in the released context's own
        /// script, not in the host.
        /// </summary>
        public void OnContextReleased(IWebBrowser browserControl, IBrowser browser, IFrame frame)
        {
        }

        /// <summary>
        /// Focus changes are ignored, since this handler only supplies the geolocation override.
        /// </summary>
        public void OnFocusedNodeChanged(IWebBrowser browserControl, IBrowser browser, IFrame frame,
            IDomNode node)
        {
        }
    }
}
