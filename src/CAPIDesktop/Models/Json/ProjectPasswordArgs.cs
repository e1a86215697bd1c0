/*
 * Adds a password and a project-load flag to the link arguments, all read from one JSON object.
 */
using Newtonsoft.Json;

namespace CAPIDesktop.Models.Json
{
    public class ProjectPasswordArgs : ProjectLinkArgs
    {
        [JsonProperty(PropertyName = "password")]
        public string Password { get; set; }

        [JsonProperty(PropertyName = "isprojectload")]
        public bool IsLoadProject { get; set; }
    }
}
