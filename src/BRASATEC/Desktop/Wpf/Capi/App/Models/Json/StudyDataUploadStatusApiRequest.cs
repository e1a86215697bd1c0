/*
 * Study request with the action "study_data_upload_status" and a version string; it carries no
 * data fields of its own.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class StudyDataUploadStatusApiRequest : StudyApiRequest
    {
        [JsonProperty(PropertyName = "version")]
        public string Version { get; set; }

        public override string Action { get; } = "study_data_upload_status";
    }
}
