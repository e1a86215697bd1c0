using System;
using System.Runtime.InteropServices;

namespace CAPI.Shared {
	public static class InternetServices {
		/// <summary>
		/// Determines if this computer is connected to the Internet
		/// 
		/// Read this article CAREFULLY so you understand
		/// why: https://support.microsoft.com/en-us/help/242558/network-connectivity-status-using-the-netisalive-api
		/// </summary>
		/// <returns>True if connected, False if not</returns>
		public static bool IsConnectedToInternet {
			get {
				// Start with no bits set; the call fills in the flags describing the current
				// connection.
				InternetConnectionState_e flags = 0;

				// A true result alone is not enough: the flags can still mark the system as
				// working offline, so both checks must pass. The reserved argument must stay zero.
				return (InternetGetConnectedState(ref flags, 0) &&
					!flags.HasFlag(InternetConnectionState_e.INTERNET_CONNECTION_OFFLINE));
			}
		}

		/// <summary>
		/// PInvoke for determining if this computer is connected to the Internet
		/// </summary>
		/// <returns>True if connected, False if not</returns>
		[DllImport("wininet.dll", SetLastError = false, CharSet = CharSet.Auto)]
		private static extern bool InternetGetConnectedState(
			ref InternetConnectionState_e lpdwFlags,
			int dwReserved);

		/// <summary>
		/// Connection states used by the InternetGetConnectionState method
		/// </summary>
		[Flags]
		private enum InternetConnectionState_e {
			INTERNET_CONNECTION_MODEM = 0x1,
			INTERNET_CONNECTION_LAN = 0x2,
			INTERNET_CONNECTION_PROXY = 0x4,
			INTERNET_RAS_INSTALLED = 0x10,
			/// <summary>
			/// The flag checked against the call result; it does not depend on any of the
			/// connection-type bits.
			/// </summary>
			INTERNET_CONNECTION_OFFLINE = 0x20,
			INTERNET_CONNECTION_CONFIGURED = 0x40
		}
	}
}
