/*
 * Study request with the action "download_study" that also sends a list of study file strings
 * under "study_files".
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class DownloadStudyApiRequest : StudyApiRequest
    {
        [JsonProperty(PropertyName = "study_files")]
        public IEnumerable<string> StudyFiles { get; set; }

        public override string Action { get; } = "download_study";
    }
}
