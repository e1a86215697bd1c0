/*
 * Carries a project link under "projectlink"; ProjectPasswordArgs extends it with password fields.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class ProjectLinkArgs
    {
        [JsonProperty(PropertyName = "projectlink")]
        public string ProjectLink { get; set; }
    }
}
