/*
 * Adds a password and an "isprojectload" flag to the inherited project link, so one JSON object
 * carries all three values.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class ProjectPasswordArgs : ProjectLinkArgs
    {
        [JsonProperty(PropertyName = "password")]
        public string Password { get; set; }

        [JsonProperty(PropertyName = "isprojectload")]
        public bool IsLoadProject { get; set; }
    }
}
