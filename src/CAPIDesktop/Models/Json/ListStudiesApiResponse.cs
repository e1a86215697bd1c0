/*
 * Reply to a studies listing: a directory error flag, the project name, and the studies as name
 * and path pairs.
 */
namespace CAPIDesktop.Models.Json
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using Newtonsoft.Json;

    [ExcludeFromCodeCoverage]
    public class ListStudiesApiResponse : ApiResponse
    {
        [JsonProperty(PropertyName = "directory_error")]
        public bool IsDirectoryError { get; set; }

        [JsonProperty(PropertyName = "project_name")]
        public string ProjectName { get; set; }

        /// <summary>
        /// Null when "studies" is missing from the JSON.
        /// </summary>
        [JsonProperty(PropertyName = "studies")]
        public IEnumerable<ListStudyApiResponse> Studies { get; set; }
    }
}
