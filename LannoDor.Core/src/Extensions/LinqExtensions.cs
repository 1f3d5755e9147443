/*
 * Extension helpers for sequences and lists: async filters, projections and loops that start the
 * work for every item before awaiting it together with Task.WhenAll, null-tolerant emptiness
 * checks, distinct and batch list edits, chunking and sorted insertion. The async helpers run item
 * work concurrently rather than one by one, so callbacks must not rely on running in order or
 * alone.
 */
using System.Collections.Concurrent;

namespace LannoDor.Core.Extensions;

public static class LinqExtensions
{
	public static async Task<IEnumerable<T>> WhereAsync<T>(this IEnumerable<T> items, Func<T, Task<bool>> predicate)
	{
		// ToList starts every predicate now; without it the lazy Select would call the predicates
		// again when the result is read.
		List<(T Item, Task<bool> PredTask)> itemTaskList = items.Select(item => (item, predicate(item))).ToList();
		await Task.WhenAll(itemTaskList.Select(x => x.PredTask));
		// Every task has completed, so Result does not block, and input order is kept.
		return itemTaskList.Where(x => x.PredTask.Result).Select(x => x.Item);
	}
	
	/// <summary>
	/// Returns the same list instance, so calls can be chained.
	/// </summary>
	public static List<T> Do<T>(this List<T> items, Action<T> action) => Do<T>((IEnumerable<T>)items, action) as List<T>;
	
	public static IEnumerable<T> Do<T>(this IEnumerable<T> items, Action<T> action)
	{
		if (items == null)
			return null;
		foreach (T obj in items)
			action(obj);
		return items;
	}
	
	/// <summary>
	/// Task.WhenAll returns results in input order, not completion order.
	/// </summary>
	public static Task<R[]> SelectAsync<T, R>(this IEnumerable<T> items, Func<T, Task<R>> action) => Task.WhenAll<R>(items.Select<T, Task<R>>(action));

	public static async Task<IEnumerable<R>> SelectManyAsync<T, R>(this IEnumerable<T> items, Func<T, Task<R[]>> func)
	{
		R[][] results = await items.SelectAsync<T, R[]>(func);
		return results.SelectMany(s => s);
	}
	
	public static async Task<Dictionary<T, R>> ToDictionaryAsync<T, R>(this IEnumerable<T> items, Func<T, Task<R>> action)
	{
		KeyValuePair<T, R>[] kvps = await items.SelectAsync(async i => new KeyValuePair<T, R>(i, await action(i)));
		var result = new Dictionary<T, R>(kvps.Length);
		// A duplicate key makes Add throw, but only after every action has already finished.
		kvps.Do(i => result.Add(i.Key, i.Value));
		return result;
	}

	public static async Task<IEnumerable<T>> DoAsync<T>(this IEnumerable<T> items, Func<T, Task> action)
	{
		if (items == null)
			return null;
		// This Select is lazy; WhenAll enumerates it once, starting all actions together.
		IEnumerable<Task> tasks = items.Select(i => action(i));
		await Task.WhenAll(tasks);
		return items;
	}

	public static IEnumerable<T> Trim<T>(this IEnumerable<T> items) => items.Where(x => x != null);

	/// <summary>
	/// A null sequence counts as empty.
	/// </summary>
	public static bool None<T>(this IEnumerable<T> items) => items == null || !items.Any();

	public static bool None<T>(this IEnumerable<T> items, Func<T, bool> predicate) => items == null || !items.Any(predicate);

	public static void AddDistinct<T>(this List<T> items, T itemToAdd)
	{
		if (items.Contains(itemToAdd))
			return;
		items.Add(itemToAdd);
	}

	public static void AddDistinctRange<T>(this List<T> items, IEnumerable<T> itemsToAdd)
	{
		if (itemsToAdd.None())
			return;
		// Except also drops duplicates within itemsToAdd, so adding [1, 1, 2] to [2] appends only
		// 1.
		items.AddRange(itemsToAdd.Except((IEnumerable<T>)items));
	}

	public static void RemoveRange<T>(this List<T> self, IEnumerable<T> range)
	{
		if (range == null)
			throw new ArgumentNullException("range");
		if (range.None())
			return;
		// Remove drops only the first match for each entry, and entries not in the list are
		// ignored.
		foreach (T obj in range)
			self.Remove(obj);
	}

	public static T SingleOrDefaultSafe<T>(this IEnumerable<T> items)
	{
		// Returns default instead of throwing when there is more than one item; the sequence is
		// enumerated twice.
		return items.Count<T>() > 1 ? default (T) : items.SingleOrDefault<T>();
	}

	public static Task ForEachAsync<T>(this IEnumerable<T> source, int dop, Action<T> body)
	{
		// The partitioner hands out items on demand to dop workers, each running on its own
		// thread-pool task, so body must be thread-safe.
		return Task.WhenAll(from partition in Partitioner.Create<T>(source).GetPartitions(dop)
		                    select Task.Run(delegate ()
		{
			using (partition)
				while (partition.MoveNext())
					body(partition.Current);
		}));
	}

	public static Task ForEachAsync<T>(this IEnumerable<T> source, int dop, Func<T, Task> body)
	{
		return Task.WhenAll(from partition in Partitioner.Create<T>(source).GetPartitions(dop)
		                    select Task.Run(async delegate ()
		{
			using (partition)
				while (partition.MoveNext())
					await body(partition.Current);
		}));
	}

	public static IEnumerable<List<T>> Split<T>(this IList<T> sources, int chunkSize)
	{
		// For example, 5 items with chunkSize 2 give [0, 1], [2, 3] and [4].
		for (int i = 0; i * chunkSize < sources.Count; ++i)
		{
			List<T> subset = sources.Skip<T>(i * chunkSize).Take<T>(chunkSize).ToList<T>();
			yield return subset;
		}
	}
	
	public static void AddRangeSorted<T, TKey>(this IList<T> self, IEnumerable<T> newItems, Func<T, TKey> keySelector, 
		IComparer<TKey> comparer)
	{
		// Items are inserted one at a time, each with its own InsertSorted call.
		foreach (T item in newItems)
			self.InsertSorted(item, keySelector, comparer);
	}
	
	public static void AddRangeSorted<T, TKey>(this IList<object> self, IEnumerable<T> newItems, Func<T, TKey> keySelector, 
		IComparer<TKey> comparer)
	{
		foreach (T item in newItems)
			self.InsertSorted(item, keySelector, comparer);
	}
}
