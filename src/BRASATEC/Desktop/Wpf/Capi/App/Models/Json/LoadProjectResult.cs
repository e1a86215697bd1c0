/*
 * Three flags about loading a project: whether a password must be entered, whether the given one
 * was invalid, and whether the project has studies.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class LoadProjectResult
    {
        [JsonProperty(PropertyName = "enter_password")]
        public bool EnterPassword { get; set; }

        [JsonProperty(PropertyName = "invalid_password")]
        public bool InvalidPassword { get; set; }

        [JsonProperty(PropertyName = "project_has_studies")]
        public bool ProjectHasStudies { get; set; }
    }
}
