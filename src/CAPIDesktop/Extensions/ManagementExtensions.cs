using System;
using System.Linq;
using System.Management;

namespace CAPIDesktop.Extensions
{
    internal static class ManagementExtensions
    {
        /// <summary>
        /// The first record of the query, or null when there is none; a WMI that cannot answer
        /// (Mono has none) counts as no record.
        /// </summary>
        public static ManagementObject FirstOrDefaultRecord(this ManagementObjectSearcher searcher)
        {
            try
            {
                using (var records = searcher.Get())
                {
                    return records.Cast<ManagementObject>().FirstOrDefault();
                }
            }
            catch (NotImplementedException)
            {
                return null;
            }
        }
    }
}
