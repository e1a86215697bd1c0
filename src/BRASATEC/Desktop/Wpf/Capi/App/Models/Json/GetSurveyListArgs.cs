/*
 * Single flag read from "manual_save"; the property name ShouldSync differs from the JSON name.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using System.Diagnostics.CodeAnalysis;
    using Newtonsoft.Json;

    [ExcludeFromCodeCoverage]
    internal class GetSurveyListArgs
    {
        [JsonProperty(PropertyName = "manual_save")]
        public bool ShouldSync { get; set; }
    }
}
