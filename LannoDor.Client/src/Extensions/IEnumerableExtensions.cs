using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace LannoDor.Client
{
    public static class IEnumerableExtensions
    {
        /// <summary>
        /// A null sequence enumerates as empty.
        /// </summary>
        public static IEnumerable<T> Safe<T>(this IEnumerable<T> items)
        {
            return items ?? Enumerable.Empty<T>();
        }

        /// <summary>
        /// A null sequence enumerates as empty.
        /// </summary>
        public static IEnumerable Safe(this IEnumerable items)
        {
            return items ?? Enumerable.Empty<object>();
        }
    }
}
