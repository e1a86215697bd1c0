/*
 * Holds application-wide runtime state: the running study, settings read from the data layer, the
 * app version, the paths provider, and details of the operating system and network. Settings, OS
 * details and the set of active network interface types are each loaded on first access and then
 * cached for the life of the object, which the container keeps as a singleton. CanConnectToNetwork
 * combines the internet check, the allowed connection kinds in the settings and the cached
 * interface types into a true, false or null answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Reflection;
using CAPIDesktop.Extensions;
using CAPIDesktop.Interfaces;
using CAPIDesktop.Models.Domain;

namespace CAPIDesktop.Utils
{
    public class Context : IContext
    {
        /// <summary>
        /// Volatile, so a study set on one thread is seen by reads on other threads.
        /// </summary>
        private volatile Study _runningStudy;
        private Lazy<Settings> _settings;
        private string _osName;
        private string _osVersion;
        private ISet<NetworkInterfaceType> _connectionTypes;

        public Context(ICapiDal capiDal, IProvidePaths pathsProvider)
        {
            PathsProvider = pathsProvider;
            // Settings are read on the first use of the Settings property and then cached. The
            // read blocks on the async call, and Lazy's default mode lets only one thread run it.
            _settings = new Lazy<Settings>(() => capiDal.ReadSettingsAsync().GetAwaiter().GetResult());

            // Get the app version here since it needs to be done on the main thread.
            AppVersion = Assembly.GetExecutingAssembly().GetName(false).Version.ToString();
        }

        public Study RunningStudy
        {
            get => _runningStudy;
            set => _runningStudy = value;
        }

        public string AppVersion { get; }

        public IProvidePaths PathsProvider { get; }

        public Settings Settings => _settings.Value;

        public string[] SupportedAbis
        {
            get
            {
                // A 64-bit Windows can also run 32-bit code, so both ABIs are reported, with the
                // 64-bit one first.
                if (Environment.Is64BitOperatingSystem)
                {
                    return new[] { "x86_64", "x86" };
                }
                else
                {
                    return new[] { "x86" };
                }
            }
        }

        public string OSName
        {
            get
            {
                if (_osName == null)
                {
                    GetOsInfo();
                }
                return _osName;
            }
        }

        public string OSVersion
        {
            get
            {
                if (_osVersion == null)
                {
                    GetOsInfo();
                }
                return _osVersion;
            }
        }

        /// <summary>
        /// Queries WMI for the OS caption and version and trims them. If no record comes back, both
        /// become Unknown, which also stops later property reads from querying again.
        /// </summary>
        private void GetOsInfo()
        {
            using (var searcher = new ManagementObjectSearcher(
                "SELECT Caption, Version FROM Win32_OperatingSystem"))
            using (var os = searcher.FirstOrDefaultRecord())
            {
                if (os != null)
                {
                    _osName = ((string)os.GetPropertyValue("Caption")).Trim();
                    _osVersion = ((string)os.GetPropertyValue("Version")).Trim();
                }
                else
                {
                    _osName = "Unknown";
                    _osVersion = "Unknown";
                }
            }
        }

        public string GetCapiUrl(Uri uri)
        {
            return uri.Scheme + "://" + uri.Authority + "/" + UtilConstants.CapiPerlFile;
        }

        /// <summary>
        /// Returns null when the setting is None, false when there is no internet, and true when
        /// the setting is Any. Otherwise each allowed kind is tried in turn: Lan needs Ethernet,
        /// Wifi needs wireless and Cellular needs WWAN. If none matches, Cellular is not allowed
        /// and a WWAN link is up, the result is null. For example, Wifi allowed with no wireless
        /// link but WWAN up gives null.
        /// </summary>
        public bool? CanConnectToNetwork()
        {
            bool? result = false;
            if (Settings.NetworkConnection == NetworkConnection.None)
            {
                return null;
            }
            if (CAPI.Shared.InternetServices.IsConnectedToInternet)
            {
                if (Settings.NetworkConnection == NetworkConnection.Any)
                {
                    result = true;
                }
                
                if (result == false && Settings.NetworkConnection.HasFlag(NetworkConnection.Lan))
                {
                    result = HasConnectionType(NetworkInterfaceType.Ethernet);
                }
                
                if (result == false && Settings.NetworkConnection.HasFlag(NetworkConnection.Wifi))
                {
                    result = HasConnectionType(NetworkInterfaceType.Wireless80211);
                }
                
                if (result == false && Settings.NetworkConnection.HasFlag(NetworkConnection.Cellular))
                {
                    result = HasConnectionType(NetworkInterfaceType.Wwanpp, NetworkInterfaceType.Wwanpp2);
                }
                else if (result == false && HasConnectionType(NetworkInterfaceType.Wwanpp, NetworkInterfaceType.Wwanpp2))
                {
                    result = null;
                }
            }

            return result;
        }

        private bool HasConnectionType(params NetworkInterfaceType[] ianaTypes)
        {
            return ianaTypes.Any(i => ConnectionTypes.Contains(i));
        }

        /// <summary>
        /// Built once from the interfaces whose status is Up, logging each type found. Later
        /// network changes are not seen unless the setter replaces the set.
        /// </summary>
        internal ISet<NetworkInterfaceType> ConnectionTypes
        {
            get
            {
                if (_connectionTypes == null)
                {
                    _connectionTypes = new HashSet<NetworkInterfaceType>();
                    foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces()
                        .Where(n => n.OperationalStatus == OperationalStatus.Up))
                    {
                        _connectionTypes.Add(networkInterface.NetworkInterfaceType);
                        CapiTrace.WriteInfo($"ConnectionType {networkInterface.NetworkInterfaceType} with OperationalStatus.Up found.");
                    }
                }
                return _connectionTypes;
            }
            set => _connectionTypes = value;
        }
    }
}
