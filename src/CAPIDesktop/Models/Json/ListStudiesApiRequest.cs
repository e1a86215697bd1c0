/*
 * Request with the action "list_studies" that sends a sub directory with its leading slashes
 * stripped.
 */
namespace CAPIDesktop.Models.Json
{
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class ListStudiesApiRequest : ApiRequest
    {
        private string _subDirectory;

        [JsonProperty(PropertyName = "sub_directory")]
        public string SubDirectory
        {
            get => _subDirectory;
            // TrimStart removes every leading '/', so "/a/b" and "//a/b" both become "a/b", and
            // null stays null.
            set => _subDirectory = value?.TrimStart(new[] { '/' });
        }

        public override string Action { get; } = "list_studies";
    }
}
