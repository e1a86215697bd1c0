// Stands in for Microsoft.Owin.IHeaderDictionary: headers by case-insensitive name.
using System.Collections.Generic;

namespace Microsoft.Owin
{
    public interface IHeaderDictionary : IEnumerable<KeyValuePair<string, string[]>>
    {
        /// <summary>
        /// Gets the values joined with ",", or null when absent; setting replaces all values.
        /// </summary>
        string this[string key] { get; set; }
    }
}
