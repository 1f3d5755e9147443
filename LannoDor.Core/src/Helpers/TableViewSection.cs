/*
 * Holds a section's items as a list of objects, keeping only items of type TDataContext from any
 * sequence it is given.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace LannoDor.Core.Helpers
{
    public class TableViewSection<TDataContext> : ITableViewSection
    {
        public List<object> ItemSource { get; set; } = new();

        public void SetItemSource(IEnumerable value)
        {
            if (value == null)
            {
                // A null source resets the section to an empty list instead of keeping the old
                // items.
                ItemSource = new List<object>();
                return;
            }

            var newValue = value.OfType<TDataContext>().Cast<object>().ToList();

            // An equal sequence in the same order keeps the existing list instance.
            if (newValue.SequenceEqual(ItemSource))
                return;

            ItemSource = newValue;
        }

        public void AddItems(IEnumerable value)
        {
            if (value == null)
                return;

            ItemSource.AddRange(value.OfType<TDataContext>().Cast<object>());
        }

        public void DeleteItems(IEnumerable value)
        {
            if (value == null)
                return;

            foreach (var item in value.OfType<TDataContext>().Cast<object>())
            {
                ItemSource.Remove(item);
            }
        }

        public void ClearItems() => ItemSource.Clear();
    }
}
