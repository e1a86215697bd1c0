/*
 * Reads two kinds of study files. One is a Perl script, from which it takes a version number on
 * the first line containing "Ver". The other is a config file of colon-separated key/value lines,
 * which it loads into a dictionary. Both are read line by line asynchronously. The config file is
 * opened with read/write sharing, so another process may keep it open for writing during the read.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using System;

namespace BRASATEC.Desktop.Wpf.Capi.App.Utils
{
    [ExcludeFromCodeCoverage]
    public static class StudyUtils
    {
        /// <summary>
        /// When the file is missing, this returns an already-completed task holding null, so it
        /// does not throw for that case.
        /// </summary>
        public static Task<Version> GetSurveyPerlFilesVersion(string perlFilePath)
        {
            if (File.Exists(perlFilePath))
            {
                return GetPerlVersion(perlFilePath);
            }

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
                        // The last space-separated word, with underscores turned into dots,
                        // becomes the version; for example, a line ending "Ver 1_2_3" gives 1.2.3.
                        // A word that is not a valid version makes the Version constructor throw.
                        string lastWord = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Last();
                        return new Version(lastWord.Replace('_', '.'));
                    }
                }
            }

            return null;
        }

        public static async Task<IDictionary<string, string>> ReadStudyConfigFile(string configFilePath)
        {
            IDictionary<string, string> dict = new Dictionary<string, string>();

            using (var inputstream = new FileStream(configFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, true))
            using (var reader = new StreamReader(inputstream, Encoding.UTF8))
            {
                string line;

                while ((line = await reader.ReadLineAsync()) != null)
                {
                    int pos = line.IndexOf(':');
                    if (pos != -1)
                    {
                        // Only the first colon splits the line, so "a:b:c" gives key "a" and value
                        // "b:c". Keys and values are not trimmed, a repeated key keeps its last
                        // value, and lines without a colon are skipped.
                        string key = line.Substring(0, pos);
                        string value = line.Substring(pos + 1);

                        dict[key] = value;
                    }
                }
            }

            return dict;
        }
    }
    
}
