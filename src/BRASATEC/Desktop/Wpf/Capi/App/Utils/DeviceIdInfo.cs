/*
 * Returns an identifier for this machine that persists across launches. A static cache is checked
 * first, then a file under the common application-data folder encrypted with DPAPI at machine
 * scope. If neither gives a value, a new GUID is generated and written to that file. Read and
 * write failures are swallowed: a failed read returns null, which leads to a new GUID, and a
 * failed write means the next launch generates yet another one. If anything else throws, the
 * caller gets a fresh GUID that is not cached.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BRASATEC.Desktop.Wpf.Capi.App.Utils
{
    [ExcludeFromCodeCoverage]
    internal static class DeviceIdInfo
    {
        /// <summary>
        /// Null or empty means "not loaded yet", so an empty string read from the file is treated
        /// like a missing file.
        /// </summary>
        private static string _deviceId;

        public static string TryGetDeviceId()
        {
            void WriteDeviceIdFile(string deviceId)
            {
                try{
                    var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Northwind Survey Labs", "capi.txt");
                    Directory.CreateDirectory(Path.GetDirectoryName(path));

                    var idBytes = Encoding.UTF8.GetBytes(deviceId);
                    // LocalMachine scope means any account on this machine can decrypt the bytes,
                    // but the file cannot be decrypted on another machine.
                    var protectedBytes = ProtectedData.Protect(idBytes, null, DataProtectionScope.LocalMachine);
                    // FileMode.Create truncates any existing file, so the new ID replaces the old
                    // one completely.
                    using (var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        file.Write(protectedBytes, 0, protectedBytes.Length);
                    }
                } catch (Exception) {
                    // We can ignore this - we will just create new guids each time capi launches.
                }
            }

            string ReadDeviceIdFile()
            {
                try
                {
                    using (var file = new FileStream(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Northwind Survey Labs", "capi.txt"), FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // The buffer is sized to the whole file. If one Read returns fewer bytes,
                        // it is treated as a failure, which returns null and leads to a new ID.
                        var protectedBytes = new byte[file.Length];
                        if (file.Read(protectedBytes, 0, protectedBytes.Length) != protectedBytes.Length)
                        {
                            // took too long or truncated
                            return null;
                        }

                        // Unprotect throws on corrupt bytes or bytes protected on another machine;
                        // the catch below turns that into null.
                        var idBytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.LocalMachine);
                        return Encoding.UTF8.GetString(idBytes);
                    }
                }
                catch (Exception)
                {
                    return null;
                }
            }

            try
            {
                if (string.IsNullOrEmpty(_deviceId))
                {
                    var deviceId = ReadDeviceIdFile();
                    if (string.IsNullOrEmpty(deviceId))
                    {
                        deviceId = Guid.NewGuid().ToString();
                        WriteDeviceIdFile(deviceId);
                    }

                    _deviceId = deviceId;
                }

                return _deviceId;
            } catch(Exception) {
                // This fallback is not stored in _deviceId, so every call that fails returns a
                // different GUID.
                return Guid.NewGuid().ToString();
            }

        }
    }
}
