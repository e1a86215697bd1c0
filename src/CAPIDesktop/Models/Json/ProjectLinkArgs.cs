/*
 * Reads the project link from the "projectlink" key.
 */
using Newtonsoft.Json;

namespace CAPIDesktop.Models.Json
{
    public class ProjectLinkArgs
    {
        [JsonProperty(PropertyName = "projectlink")]
        public string ProjectLink { get; set; }
    }
}
