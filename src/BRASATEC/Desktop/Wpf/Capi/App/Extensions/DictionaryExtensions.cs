/*
 * Formats key/value pairs as one key='value' line each, joined with newline characters, so a
 * dictionary prints as readable text.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace BRASATEC.Desktop.Wpf.Capi.App.Extensions
{
    [ExcludeFromCodeCoverage]
    static class DictionaryExtensions
    {
        public static string Join<TKey, TValue>(this IEnumerable<KeyValuePair<TKey, TValue>> items)
        {
            return string.Join("\n", items.Select(i => $"{i.Key}='{i.Value}'"));
        }
    }
}
