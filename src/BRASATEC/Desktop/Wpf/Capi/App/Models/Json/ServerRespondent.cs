/*
 * A respondent number with its end timestamp as a 64-bit value, as listed in
 * StudyRespondentCheckApiResponse.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class ServerRespondent
    {
        [JsonProperty(PropertyName = "sys_RespNum")]
        public int RespondentNumber { get; set; }

        [JsonProperty(PropertyName = "sys_EndTimeStamp")]
        public long EndTimestamp { get; set; }
    }
}
