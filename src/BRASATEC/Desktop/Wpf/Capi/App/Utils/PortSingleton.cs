/*
 * Chooses the local server's port once, in the static constructor. A loopback listener is bound to
 * port 0 so the OS assigns a free port, that number is recorded, and the listener is stopped. If
 * this fails, port 61505 is used. The port is logged, and it can be reassigned through the public
 * setter.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;

namespace BRASATEC.Desktop.Wpf.Capi.App.Utils
{
    [ExcludeFromCodeCoverage]
    public static class PortSingleton
    {
        private const int DefaultPort = 61505;

        public static int Port { get; set; }

        static PortSingleton()
        {
            TcpListener sock = null;
            try {
                sock = new TcpListener(System.Net.IPAddress.Loopback, 0);
                sock.Start();
                Port = ((System.Net.IPEndPoint)sock.LocalEndpoint).Port;
            }
            catch (Exception ex) {
                CapiTrace.WriteError(ex, "Failed to create a TcpListener in order to find a free port. Using the default port.");
                Port = DefaultPort;
            }
            finally {
                try{
                    // If Stop fails, the port already found is overwritten with the default.
                    sock?.Stop();
                } catch (Exception ex) {
                    CapiTrace.WriteError(ex, "Could not stop the TcpListener used to find an unused port. Using the default port.");
                    Port = DefaultPort;
                }
            }

            CapiTrace.WriteInfo($"OWIN server port determined to be {Port}.");
        }
    }
}
