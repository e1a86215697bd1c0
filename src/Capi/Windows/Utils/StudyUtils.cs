using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Capi.Windows.Utils
{
    /// <summary>
    /// Helpers that read a study's perl version and its config file from disk.
    /// </summary>
    public static class StudyUtils
    {
        /// <summary>
        /// Gets the perl Ver string from the perl file, and converts it to a version number.
        /// </summary>
        /// <param name="perlFilePath">Perl file to read.</param>
        /// <remarks>
        /// The last word of the first line containing "Ver" holds the version with underscores,
        /// e.g. 10_1_1_2, which is converted into a version number: 10.1.1.2
        /// </remarks>
        public static Task<Version> GetSurveyPerlFilesVersion(string perlFilePath)
        {
            if (File.Exists(perlFilePath))
            {
                return GetPerlVersion(perlFilePath);
            }
            // A missing file yields a null version rather than an exception.
            return Task.FromResult<Version>(null);
        }

        private static async Task<Version> GetPerlVersion(string perlFilePath)
        {
            using (var reader = new StreamReader(perlFilePath))
            {
                string line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    if (line.IndexOf("Ver") != -1)
                    {
                        // Only the first line containing "Ver" counts, and anywhere on the line,
                        // case-sensitive; its last space-separated word must parse as a version or
                        // Version throws FormatException.
                        var verValue = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Last();
                        return new Version(verValue.Replace('_', '.'));
                    }
                }
            }
            // Null when no line contains "Ver".
            return null;
        }

        /// <summary>
        /// Reads the study configuration file into a dictionary of key value pairs. This is an
        /// asynchronous operation.
        /// </summary>
        /// <param name="configFilePath">The config file to read.</param>
        /// <returns>A task that contains a dictionary of key value pairs from the config file.</returns>
        public static async Task<IDictionary<string, string>> ReadStudyConfigFile(string configFilePath)
        {
            IDictionary<string, string> settings = new Dictionary<string, string>();
            // FileShare.ReadWrite lets the file be read while another process holds it open for
            // writing.
            using (var inputstream = new FileStream(configFilePath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite, 4096, true))
            using (var reader = new StreamReader(inputstream, Encoding.UTF8))
            {
                string line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    // Splits at the first colon only, so values may themselves contain colons;
                    // lines without a colon are skipped.
                    int colon = line.IndexOf(':');
                    if (colon != -1)
                    {
                        string key = line.Substring(0, colon);
                        string value = line.Substring(colon + 1);
                        // Duplicate keys keep the last value; keys and values are not trimmed.
                        settings[key] = value;
                    }
                }
            }
            return settings;
        }
    }
}
