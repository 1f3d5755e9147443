/*
 * Splits a sequence into consecutive chunks of at most a given size.
 */
using System.Collections.Generic;
using System.Linq;

namespace LannoDor.Database.Extensions
{
    public static class IEnumerableExtensions
    {
        public static IEnumerable<IEnumerable<T>> Split<T>(this IEnumerable<T> list, int size)
        {
            // Float division rounds the chunk count up: 2000 items of size 990 give 2.02, so i
            // runs 0, 1, 2 and yields 990, 990 and 20 items; an empty sequence yields nothing.
            for (int i = 0; i < (float)list.Count() / size; i++)
            {
                // Each chunk is materialized with ToList; Count and Skip enumerate the source
                // again on each pass.
                yield return list.Skip(i * size).Take(size).ToList();
            }
        }
    }
}
