/*
 * Runs a query for a long list of values in pages, so that no single SQL statement has to bind the
 * whole list. The caller's predicate turns each page into a filtered query, and the results are
 * appended in page order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SQLite;

namespace LannoDor.Database.Extensions
{
    public static class AsyncTableQueryExtensions
    {
        /// <summary>
        /// Number of values handed to the predicate for each query.
        /// </summary>
        private const int PageSize = 500;

        public static async Task<IList<TResult>> ToListAsync<TValue, TResult>(
            this AsyncTableQuery<TResult> source,
            IList<TValue> list,
            Func<AsyncTableQuery<TResult>, IList<TValue>, AsyncTableQuery<TResult>> predicate)
            where TResult : new()
        {
            IList<TValue> elementsRemaining = list;
            List<TResult> result = new List<TResult>();
            // An empty list runs no query and returns an empty list.
            while (elementsRemaining.Any())
            {
                // For example, 1200 values give pages of 500, 500 and 200, and so three queries.
                TValue[] valuesToFetch = elementsRemaining.Take(PageSize).ToArray();
                List<TResult> content = await predicate(source, valuesToFetch).ToListAsync();

                result.AddRange(content);
                // Skip and ToArray copy the remaining values into a new array on each pass.
                elementsRemaining = elementsRemaining.Skip(PageSize).ToArray();
            }

            return result;
        }
    }
}
