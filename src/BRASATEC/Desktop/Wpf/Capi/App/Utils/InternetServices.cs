/*
 * Provides two internet-connectivity checks, both computed again on every read.
 * IsInternetAvailable pings a load-balancer host first. If the ping gets no success reply, it
 * sends an HTTP GET to an up-check page and accepts only a body of SUCCESS. Any exception makes it
 * return false. SimpleInternetCheckWithFallback asks WinINet first and runs IsInternetAvailable
 * only when WinINet reports no connection or reports offline.
 */
using System;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace BRASATEC.Desktop.Wpf.Capi.App.Utils
{
    [ExcludeFromCodeCoverage]
    internal static class InternetServices
    {
        /// <summary>
        /// Bit values filled in by InternetGetConnectedState; only the OFFLINE bit is tested.
        /// </summary>
        [Flags]
        private enum InternetConnectionState_e
        {
            INTERNET_CONNECTION_MODEM = 0x1,
            INTERNET_CONNECTION_LAN = 0x2,
            INTERNET_CONNECTION_PROXY = 0x4,
            INTERNET_RAS_INSTALLED = 0x10,
            INTERNET_CONNECTION_OFFLINE = 0x20,
            INTERNET_CONNECTION_CONFIGURED = 0x40
        }
        
        public static bool IsInternetAvailable
        {
            get
            {
                bool PingLoadBalancer()
                {
                    using (var pingSender = new Ping())
                    {
                        // Uses Ping's default timeout. Any status other than Success, such as
                        // TimedOut, returns false. If Send throws, for example on a failed host
                        // lookup, control jumps to the outer catch and the HTTP check is skipped.
                        var reply = pingSender.Send("1.loadbalancerproduction.northwindsurveylabs.example");
                        if (reply.Status != IPStatus.Success)
                        {
                            return false;
                        }

                        return true;
                    }
                }

                int GetInternetCheckTimeout()
                {
                    // A missing, non-numeric, zero or negative setting gives 10 seconds: "30"
                    // gives 30, while "0" or "abc" gives 10.
                    if (int.TryParse(ConfigurationManager.AppSettings["InternetCheckTimeoutSeconds"], out var timeoutSeconds) && timeoutSeconds > 0) {
                        return timeoutSeconds;
                    }

                    return 10;
                }

                try{
                    if (PingLoadBalancer()) {
                        return true;
                    }
                    
                    var timeoutSeconds = GetInternetCheckTimeout();
                    using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) })
                    using (var response = client.GetAsync("https://hosting.northwindsurveylabs.example/upcheck.pl").GetAwaiter().GetResult()) {
                        if (response.IsSuccessStatusCode) 
                        {
                            var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult().Trim();
                            // The body is trimmed and compared ignoring case, so "success\r\n"
                            // passes and "OK" fails.
                            return string.Equals(text, "SUCCESS", StringComparison.OrdinalIgnoreCase);
                        }
                        return false;
                    }
                } catch(Exception) {
                    return false;
                }
            }
        }

        public static bool SimpleInternetCheckWithFallback
        {
            get
            {
                var flags = default(InternetConnectionState_e);
                // True when WinINet reports a connection without the OFFLINE flag. Only otherwise
                // does the slower full check run.
                return InternetGetConnectedState(ref flags, 0) && !flags.HasFlag(InternetConnectionState_e.INTERNET_CONNECTION_OFFLINE) || IsInternetAvailable;
            }
        }

        /// <summary>
        /// P/Invoke into WinINet; the reserved second argument is passed as 0.
        /// </summary>
        [DllImport("wininet.dll", CharSet = CharSet.Auto)]
        private static extern bool InternetGetConnectedState(ref InternetConnectionState_e lpdwFlags, int dwReserved);
    }
}
