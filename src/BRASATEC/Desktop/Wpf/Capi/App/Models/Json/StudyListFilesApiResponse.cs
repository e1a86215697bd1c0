/*
 * Reply with an exists flag and the study's files as StudyFile entries; StudyFiles stays null if
 * its key is missing.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class StudyListFilesApiResponse : ApiResponse
    {
        [JsonProperty(PropertyName = "exists")]
        public bool Exists { get; set; }

        [JsonProperty(PropertyName = "study_files")]
        public IEnumerable<StudyFile> StudyFiles { get; set; }
    }
}
