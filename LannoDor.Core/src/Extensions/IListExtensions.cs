/*
 * Extension methods that keep an IList ordered by inserting at a binary-searched position, plus
 * bulk insert, add, replace and remove helpers that return early when the list is null or there
 * are no items. The sorted inserts project every element to a key list, search that list, and
 * insert into the original list at the found index, so the list must already be ordered by the
 * same key and comparer. The range helpers loop over the single-item methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LannoDor.Core.Comparers;

namespace LannoDor.Core.Extensions
{
    public static class IListExtensions
    {
        public static int InsertSorted<T, TKey>(this IList<T> self, T newItem, Func<T, TKey> keySelector, IComparer<TKey> comparer)
        {
            // Keys are rebuilt on every call, so each insert costs a full pass over the list.
            var keys = self.Select(keySelector).ToList();

            /* neg value if not found */
            /* can return any value among the equalities */
            var index = keys.BinarySearch(keySelector(newItem), comparer ?? Comparer<TKey>.Default);

            // A miss returns the complement of the next larger key's index: keys [1,3,5] with new
            // key 4 give -3, and ~(-3) is 2, between 3 and 5.
            if (index < 0) index = ~index;

            self.Insert(index, newItem);

            return index;
        }

        public static void InsertSorted<T, T1>(this IList<T> self, T item, Func<T, T1> selector, bool isDesc = false)
        {
            if (self is null || item is null)
            {
                return;
            }

            // isDesc selects ReverseComparer instead of the default comparer, and the list must
            // already be ordered to match that comparer.
            InsertSorted(self, item, selector, isDesc ? new ReverseComparer<T1>() : Comparer<T1>.Default);
        }

        /* Specialize for IList<object> since Insert will not work with any List<T> collection */
        public static int InsertSorted<T, TKey>(this IList<object> self, T newItem, Func<T, TKey> keySelector, IComparer<TKey> comparer = null)
        {
            // Cast throws if any element is not a T.
            var keys = self.Cast<T>().Select(keySelector).ToList();

            var key = keySelector(newItem);

            /* neg value if not found */
            /* can return any value among the equalities */
            var index = keys.BinarySearch(key, comparer ?? Comparer<TKey>.Default);

            /* if index in the "middle" of equalities, move past the equal keys... for example for dates */
            if (index < 0)
            {
                index = ~index;
            }
            else
            {
                // Steps past equal keys so the new item lands after them: keys [1,2,2,3] with key
                // 2 stop at index 3.
                while (index < keys.Count && keys[index].Equals(key))
                {
                    index++;
                }
            }

            self.Insert(index, newItem);

            return index;
        }

        public static void InsertRangeSorted<T, T1>(this IList<T> self, IEnumerable<T> items, Func<T, T1> selector, bool isDesc = false)
        {
            if (self is null || items.None())
            {
                return;
            }

            foreach (var item in items)
            {
                InsertSorted(self, item, selector, isDesc);
            }
        }

        public static void InsertRange<T>(this IList<T> self, int index, IEnumerable<T> items)
        {
            if (self is null || items.None())
            {
                return;
            }

            // Reversing, then inserting each item at the same index, keeps the input order: [a,b]
            // at 0 into [x] gives [a,b,x].
            foreach (var item in items.Reverse().ToArray())
            {
                self.Insert(index, item);
            }
        }

        public static void AddRange<T>(this IList<T> self, IEnumerable<T> items)
        {
            if (self is null || items.None())
            {
                return;
            }

            /* Add in descending mode to have newer chats added above other newer chats for performance */
            foreach (var item in items.Reverse().ToArray())
            {
                // Items are appended in reverse, so the last input item comes first among the new
                // entries.
                self.Add(item);
            }
        }

        public static void ReplaceAll<T>(this IList<T> self, IEnumerable<T> items)
        {
            if (self is null || items.None())
            {
                return;
            }

            // Clearing happens only after the empty check, so empty input leaves the list
            // unchanged.
            self.Clear();
            self.AddRange(items);
        }

        public static void RemoveRange<T>(this IList<T> self, IEnumerable<T> items)
        {
            if (self is null || items.None())
            {
                return;
            }
            foreach (var item in items)
            {
                // Remove drops only the first matching occurrence, and items not in the list are
                // ignored.
                self.Remove(item);
            }
        }

        public static void AddNotNull<T>(this IList<T> self, T item)
        {
            // Value types are never null here, so they are always added.
            if (ReferenceEquals(item, null))
            {
                return;
            }

            self.Add(item);
        }

        public static async Task AddIfNotExists<T>(this IList<T> self, Func<T, bool> predicate, Func<Task<T>> itemProvider)
        {
            var item = self.FirstOrDefault(predicate);
            // For value types the default is never null, so the provider is not called.
            if (item is null)
            {
                item = await itemProvider();
                self.Add(item);
            }
        }
    }
}
