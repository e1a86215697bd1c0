/*
 * Picks a local port once, in the static constructor, by asking the OS for a free loopback port. A
 * listener bound to port 0 is started, the port it was assigned is read, and the listener is
 * stopped again. Any failure in these steps falls back to a fixed default port.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace CAPIDesktop.Utils
{
    public static class PortSingleton
    {
        private const int defaultPort = 61505;
        public static int Port { get; set; }

        static PortSingleton()
        {
            TcpListener listener = null;
            try
            {
                listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            }
            catch (Exception ex)
            {
                CapiTrace.WriteError(ex, "Failed to create a TcpListener in order to find a free port. Using the default port.");
                Port = defaultPort;
            }
            finally
            {
                try
                {
                    listener?.Stop();
                }
                catch (Exception ex)
                {
                    // If stopping the listener fails, the port that was already read successfully
                    // is replaced by the default too.
                    CapiTrace.WriteError(ex, "Could not stop the TcpListener used to find an unused port. Using the default port.");
                    Port = defaultPort;
                }
            }

            CapiTrace.WriteInfo($"OWIN server port determined to be {Port}.");
        }
    }
}
