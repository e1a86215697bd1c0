/*
 * Carries three flags back from loading a project: whether a password is needed, whether the given
 * one was wrong, and whether the project has studies.
 */
using Newtonsoft.Json;

namespace CAPIDesktop.Models.Json
{
    public class LoadProjectResult
    {
        [JsonProperty(PropertyName = "enter_password")]
        public bool EnterPassword { get; set; }

        [JsonProperty(PropertyName = "invalid_password")]
        public bool InvalidPassword { get; set; }

        [JsonProperty(PropertyName = "project_has_studies")]
        public bool ProjectHasStudies { get; set; }
    }
}
