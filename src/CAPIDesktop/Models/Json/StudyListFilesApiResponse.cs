/*
 * Reply stating whether a study exists and listing its files, each with a name, a 64-bit size and
 * a checksum string.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CAPIDesktop.Models.Json
{
    public class StudyListFilesApiResponse : ApiResponse
    {
        [JsonProperty(PropertyName = "exists")]
        public bool Exists { get; set; }

        /// <summary>
        /// Left null when the reply omits "study_files".
        /// </summary>
        [JsonProperty(PropertyName = "study_files")]
        public IEnumerable<StudyFile> StudyFiles { get; set; }
    }

    public class StudyFile
    {
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }
        [JsonProperty(PropertyName = "size")]
        public long Size { get; set; }
        [JsonProperty(PropertyName = "checksum")]
        public string Checksum { get; set; }
    }
}
