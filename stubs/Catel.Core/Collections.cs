// Stand-in for Catel.Core (not served by any registry): the collection extension the project calls.

using System;
using System.Collections.Generic;

namespace Catel.Collections
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Runs the action on each item as it is enumerated, so the source may be a query over a
        /// list that the action adds to.
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> collection, Action<T> action)
        {
            foreach (var item in collection)
            {
                action(item);
            }
        }
    }
}
