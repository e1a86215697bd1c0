/*
 * Gathers environment facts for the app: the OS caption and version from a WMI query, the
 * executing assembly's version, the supported ABI list and the stored settings. Each of these runs
 * only on first access through Lazy and is cached after that. Reading Settings the first time
 * blocks until the data-access layer's async read completes. RunningStudy holds the current study
 * and is assigned under a lock. ConnectionTypes lists the types of network interfaces that are up
 * on its first read, logs each one, and keeps that set until the setter replaces it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Reflection;
using BRASATEC.Desktop.Wpf.Capi.App.Interfaces;
using BRASATEC.Desktop.Wpf.Capi.App.Models.Domain;

namespace BRASATEC.Desktop.Wpf.Capi.App.Utils
{
    [ExcludeFromCodeCoverage]
    internal class Context : IContext
    {
        /// <summary>
        /// OSName and OSVersion share this one Lazy, so a single WMI query fills both values.
        /// </summary>
        private readonly Lazy<(string Name, string Version)> _osInfo;
        private readonly Lazy<string> _appVersion;
        private readonly Lazy<IReadOnlyList<string>> _supportedAbis;
        private readonly Lazy<Settings> _settings;
        private Study _runningStudy;
        private readonly object _lockObject = new object();
        private ISet<NetworkInterfaceType> _connectionTypes;

        public Context(ICapiDal capiDal, IProvidePaths pathsProvider)
        {
            _osInfo = new Lazy<(string Name, string Version)>(() =>
            {
                // FirstOrDefault takes the first Win32_OperatingSystem row; if there are no rows,
                // the result is ("Unknown", "Unknown").
                using (var searcher = new ManagementObjectSearcher("SELECT Caption, Version FROM Win32_OperatingSystem"))
                using (var os = searcher.Get().Cast<ManagementObject>().FirstOrDefault())
                {
                    if (os != null)
                    {
                        var name = ((string)os.GetPropertyValue("Caption")).Trim();
                        var version = ((string)os.GetPropertyValue("Version")).Trim();
                        return (name, version);
                    }

                    return ("Unknown", "Unknown");
                }
            });

            _appVersion = new Lazy<string>(() => Assembly.GetExecutingAssembly().GetName().Version.ToString());
            // A 64-bit OS lists x86_64 first and then x86; a 32-bit OS lists only x86.
            _supportedAbis = new Lazy<IReadOnlyList<string>>(() => Environment.Is64BitOperatingSystem
                ? new List<string> { "x86_64", "x86" }
                : new List<string> { "x86" });

            // GetResult blocks the caller until the read finishes. With Lazy's default thread-safe
            // mode, a failed read is cached, and every later Settings access rethrows that same
            // exception.
            _settings = new Lazy<Settings>(() => capiDal.ReadSettingsAsync().GetAwaiter().GetResult());
            PathsProvider = pathsProvider;
        }

        public string OSName => _osInfo.Value.Name;
        public string OSVersion => _osInfo.Value.Version;
        public string AppVersion => _appVersion.Value;
        public IReadOnlyList<string> SupportedAbis => _supportedAbis.Value;
        public Settings Settings => _settings.Value;
        public IProvidePaths PathsProvider { get; }

        public Study RunningStudy
        {
            get => _runningStudy;
            set
            {
                // Assignments go through _lockObject, so concurrent setters are serialized.
                lock (_lockObject) {
                    _runningStudy = value;
                }
            }
        }

        public string GetCapiUrl(Uri uri) => uri.Scheme + "://" + uri.Authority + "/capi.pl";

        internal ISet<NetworkInterfaceType> ConnectionTypes
        {
            get
            {
                // The set is built once, so interfaces that go up or down later are not reflected.
                // Assigning null through the setter makes the next read rebuild the set.
                if (_connectionTypes == null)
                {
                    _connectionTypes = new HashSet<NetworkInterfaceType>();
                    // The HashSet folds duplicate types (for example two Ethernet adapters that
                    // are up) into one entry, but every matching interface still writes a log
                    // line.
                    foreach (var interfaceType in 
                        from n in NetworkInterface.GetAllNetworkInterfaces() 
                        where n.OperationalStatus == OperationalStatus.Up 
                        select n.NetworkInterfaceType)
                    {
                        _connectionTypes.Add(interfaceType);
                        CapiTrace.WriteInfo($"ConnectionType {interfaceType} with OperationalStatus.Up found.");
                    }
                }

                return _connectionTypes;
            }
            set => _connectionTypes = value;
        }
    }
}
