/*
 * Identifies one respondent to delete by number and start time, as listed in a study info sync
 * response.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class DeleteRespondent
    {
        [JsonProperty(PropertyName = "respnum")]
        public int RespondentNumber { get; set; }

        [JsonProperty(PropertyName = "starttime")]
        public long StartTime { get; set; }
    }
}
