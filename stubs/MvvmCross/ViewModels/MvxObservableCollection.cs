// Replaces MvvmCross for this project: an ObservableCollection whose change events can be held
// back while many items change; adding a range raises one Add with the items, replacing all raises one Reset.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace MvvmCross.ViewModels
{
    public class MvxObservableCollection<T> : ObservableCollection<T>
    {
        private int _suppressionCount;

        public MvxObservableCollection()
        {
        }

        public MvxObservableCollection(IEnumerable<T> items)
            : base(items)
        {
        }

        protected bool EventsAreSuppressed => _suppressionCount > 0;

        /// <summary>
        /// Holds back CollectionChanged and PropertyChanged until the returned handle is disposed
        /// (the handles nest).
        /// </summary>
        public IDisposable SuppressEvents()
        {
            return new SuppressionHandle(this);
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (!EventsAreSuppressed)
                base.OnCollectionChanged(e);
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (!EventsAreSuppressed)
                base.OnPropertyChanged(e);
        }

        public void AddRange(IEnumerable<T> items)
        {
            if (items == null)
                throw new ArgumentNullException(nameof(items));

            var added = items.ToList();
            if (added.Count == 0)
                return;

            var index = Count;
            using (SuppressEvents())
            {
                foreach (var item in added)
                    Add(item);
            }
            // One Add with every added item, as the listeners that sort new items by kind read them.
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, added, index));
        }

        public void ReplaceWith(IEnumerable<T> items)
        {
            if (items == null)
                throw new ArgumentNullException(nameof(items));

            var replacement = items.ToList();
            using (SuppressEvents())
            {
                Clear();
                foreach (var item in replacement)
                    Add(item);
            }
            RaiseReset();
        }

        private void RaiseReset()
        {
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        private sealed class SuppressionHandle : IDisposable
        {
            private MvxObservableCollection<T> _owner;

            public SuppressionHandle(MvxObservableCollection<T> owner)
            {
                _owner = owner;
                _owner._suppressionCount++;
            }

            public void Dispose()
            {
                if (_owner == null)
                    return;
                _owner._suppressionCount--;
                _owner = null;
            }
        }
    }
}
