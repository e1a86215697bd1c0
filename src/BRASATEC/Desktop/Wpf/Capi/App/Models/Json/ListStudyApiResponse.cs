/*
 * One study entry with a name and a path, used as an element of the studies list in
 * ListStudiesApiResponse.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class ListStudyApiResponse
    {
        [JsonProperty(PropertyName = "study_name")]
        public string StudyName { get; set; }

        [JsonProperty(PropertyName = "study_path")]
        public string StudyPath { get; set; }
    }
}
