/*
 * Data request with the action "study_data_upload" plus a version string, which is serialized even
 * when null.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class StudyDataUploadApiRequest : StudyDataApiRequest
    {
        [JsonProperty(PropertyName = "version")]
        public string Version { get; set; }

        public override string Action { get; } = "study_data_upload";
    }
}
