/*
 * Abstract request that adds a study path and study name to the base fields; the study-scoped
 * requests here derive from it.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public abstract class StudyApiRequest : ApiRequest
    {
        [JsonProperty(PropertyName = "study_path")]
        public string StudyPath { get; set; }

        [JsonProperty(PropertyName = "study_name")]
        public string StudyName { get; set; }
    }
}
