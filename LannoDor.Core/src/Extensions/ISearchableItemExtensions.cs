/*
 * Narrows a sequence of searchable items to those matching a free-text query. The query is split
 * into patterns by SearchPatterns, and an item is kept when any pattern matches any entry of its
 * SearchableText.
 */
#nullable enable

#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using LannoDor.Client;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Models.Search;

#endregion

namespace LannoDor.Core.Extensions
{
    /// <summary>
    /// Filters items by a free-text query.
    /// </summary>
    public static class ISearchableItemExtensions
    {
        public static T[] FilterBySearchPatterns<T>(this IEnumerable<T> items,
            string searchQuery) where T : ISearchableItem
        {
            // A null, empty or whitespace-only query skips pattern building and returns all items
            // as an array.
            if (String.IsNullOrWhiteSpace(searchQuery))
            {
                return items.Safe().ToArray();
            }

            var searchPatterns = new SearchPatterns(searchQuery);

            // A single matching pattern on a single text entry is enough to keep the item, so
            // adding words to the query can only widen the result.
            return items.Where(searchableItem =>
                searchPatterns.Any(pattern => searchableItem.SearchableText.Any(pattern.IsMatch))).ToArray();
        }
    }
}
