/*
 * Download request for a study, listing the study file names to fetch under action download_study.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CAPIDesktop.Models.Json
{
    public class DownloadStudyApiRequest : StudyApiRequest
    {
        [JsonProperty(PropertyName = "study_files")]
        public IEnumerable<string> StudyFiles { get; set; }

        public override string Action { get; } = "download_study";
    }
}
