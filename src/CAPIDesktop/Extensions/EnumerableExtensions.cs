using System;
using System.Collections.Generic;
using System.Linq;

namespace CAPIDesktop.Extensions
{
    /// <summary>
    /// IndexOf copies the whole sequence into an array before searching and returns -1 when nothing
    /// matches. For example, [3,5,7] with x &gt; 4 gives 1.
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Returns the index of the first matching item that satisfies a given predicate.
        /// </summary>
        /// <typeparam name="T">Item type</typeparam>
        /// <param name="items">Items</param>
        /// <param name="predicate">Predicate to match item</param>
        /// <returns>Index of the first matching item</returns>
        /// <exception cref="ArgumentNullException">items is null</exception>
        /// <exception cref="ArgumentNullException">predicate is null</exception>
        public static int IndexOf<T>(this IEnumerable<T> items, Predicate<T> predicate) => Array.FindIndex(items.ToArray(), predicate);
    }
}
