/*
 * Carries only a survey id string under "survey_id".
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class SurveyIdArgs
    {
        [JsonProperty(PropertyName = "survey_id")]
        public string SurveyId { get; set; }
    }
}
