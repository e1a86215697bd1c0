/*
 * Finds the zero-based position of the first item that matches a predicate by copying the sequence
 * into an array, and returns -1 when none matches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace BRASATEC.Desktop.Wpf.Capi.App.Extensions
{
    [ExcludeFromCodeCoverage]
    static class EnumerableExtensions
    {
        public static int IndexOf<T>(this IEnumerable<T> items, Predicate<T> predicate)
        {
            return Array.FindIndex(items.ToArray(), predicate);
        }
    }
}
