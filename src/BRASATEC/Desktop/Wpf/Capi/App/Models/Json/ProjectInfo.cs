/*
 * Pairs a project link with an integer count of records still pending upload.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class ProjectInfo
    {
        [JsonProperty(PropertyName = "link")]
        public string ProjectLink { get; set; }

        [JsonProperty(PropertyName = "records_pending_upload")]
        public int RecordsPendingUpload { get; set; }
    }
}
