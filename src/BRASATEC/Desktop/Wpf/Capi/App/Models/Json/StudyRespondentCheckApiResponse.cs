/*
 * Base response plus the server's respondents, each a number with an end timestamp, read from
 * "respondents".
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class StudyRespondentCheckApiResponse : ApiResponse
    {
        [JsonProperty(PropertyName = "respondents")]
        public IEnumerable<ServerRespondent> Respondents { get; set; }
    }
}
