using System;
using System.Collections.Generic;
using System.Linq;

namespace CAPIDesktop.Extensions
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Joins dictionary keyvalue pairs into a string useful
        /// for debug logging of an unknown number of values.
        /// </summary>
        /// <typeparam name="TKey">Key type</typeparam>
        /// <typeparam name="TValue">Value type</typeparam>
        /// <param name="items">Dictionary key/value pairs</param>
        /// <returns>string</returns>
        public static string Join<TKey,TValue>(this IEnumerable<KeyValuePair<TKey, TValue>> items)
        {
            // Each pair is written on its own line as key='value'. For example, {a:1, b:2} gives
            // "a='1'" and "b='2'" on two lines; an empty sequence gives "".
            return string.Join(Environment.NewLine, items.Select(i => $"{i.Key}='{i.Value}'"));
        }
    }
}
