/*
 * MvvmCross observable collection whose batch insert and remove suppress per-item notifications
 * and then raise one Count change, one indexer change and one collection change.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using MvvmCross.ViewModels;

namespace LannoDor.Core.Extensions;

public class ObservableList<T> : MvxObservableCollection<T>
{
	public ObservableList()
	{
	}

	public ObservableList(IEnumerable<T> collection) : base(collection)
	{
	}

	public ObservableList(List<T> list) : base(list)
	{
	}

	public void ReplaceAll(IEnumerable<T> items) => ReplaceWith(items);

	public void RemoveRange(IEnumerable<T> items)
	{
		// Materialized once, so the same items are both removed and reported in the event.
		List<T> removedItems = items.ToList<T>();
		using (SuppressEvents())
			IListExtensions.RemoveRange(this, removedItems);
		this.OnPropertyChanged(new PropertyChangedEventArgs("Count"));
		this.OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
		// The Remove event carries the removed items but no index.
		this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, removedItems));
	}
	
	public void InsertRange(int index, IEnumerable<T> items)
	{
		List<T> addedItems = items.ToList<T>();
		using (SuppressEvents())
			IListExtensions.InsertRange(this, index, addedItems);
		this.OnPropertyChanged(new PropertyChangedEventArgs("Count"));
		this.OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
		// Reported as a single Add event at the given start index.
		this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, addedItems, index));
	}

	public void InsertRangeSortedSuppressed<T0, T1>(IEnumerable<T0> items, Func<T0, T1> selector, bool isDesc = false)
	{
		List<T0> toAdd = items.ToList();
		
		using (SuppressEvents())
			((IList<T0>)this).InsertRangeSorted<T0, T1>(toAdd, selector, false);
		
		OnPropertyChanged(new PropertyChangedEventArgs("Count"));
		OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
		// Reset is raised because sorted inserts can land at scattered positions that one Add
		// event cannot describe.
		OnCollectionChanged(new(NotifyCollectionChangedAction.Reset));
	}

	/// <summary>
	/// Callers dispose the returned handle to resume notifications; changes made in the meantime
	/// raise no events.
	/// </summary>
	public IDisposable SuppressChangeEvents() => SuppressEvents();

	/// <summary>
	/// The index of the first item that matches, or -1.
	/// </summary>
	public int FindIndex(Predicate<T> match)
	{
		for (var i = 0; i < Count; i++)
		{
			if (match(this[i]))
				return i;
		}

		return -1;
	}
}
