/*
 * A store of view models keyed by Id, with a subject that pushes each item added or replaced.
 * Subclasses fill it from Load and clear it on reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using LannoDor.Client;
using LannoDor.Core.Interfaces;

namespace LannoDor.Core.ViewModelsContext
{
	public abstract class ProjectState<T> : IProjectState<T> where T : class, IKeyObject
	{
		private readonly IDictionary<Guid, T> _items = new Dictionary<Guid, T>();
		private readonly ISubject<T> _itemSubject = new Subject<T>();
		
		public abstract Task Load(Guid projectId);

		/// <summary>
		/// An entry with the same Id is overwritten, and observers are notified for both new and
		/// replaced items.
		/// </summary>
		protected void AddOrUpdate(T item)
		{
			_items[item.Id] = item;
			_itemSubject.OnNext(item);
		}

		protected void AddOrUpdate(T[] items)
		{
			foreach (var item in items.Safe())
				AddOrUpdate(item);
		}

		/// <summary>
		/// Clearing notifies no one, so observers hear only about the items added back.
		/// </summary>
		protected void ReplaceAll(T[] items)
		{
			Clear();
			AddOrUpdate(items);
		}

		/// <summary>
		/// Throws KeyNotFoundException for an unknown id; Find returns null instead.
		/// </summary>
		public T Get(Guid id)
		{
			return _items[id];
		}
		
		public T Find(Guid id)
		{
			return _items.ContainsKey(id) ? _items[id] : null;
		}

		public IObservable<T> Observe()
		{
			return _itemSubject;
		}

		public T[] List()
		{
			return _items.Values.ToArray();
		}

		protected void Remove(Guid id)
		{
			_items.Remove(id);
		}

		protected void Clear()
		{
			_items.Clear();
		}

		public virtual void ResetContext()
		{
			_items.Clear();
		}
	}
}
