/*
 * A selectable item for a sort direction, holding a localized name and an ascending flag.
 */
using System.Collections.Generic;

namespace ViewModels.IssueTracking.Modals
{
    public class OrderDirectionViewModel : LannoDor.Core.ViewModels.Browse.ItemViewModel
    {
        private string _name;
        public string Name
        {
            get => _name;
            set
            {
                SetProperty(ref _name, value);
            }
        }

        public bool IsAscending { get; private set; }

        public OrderDirectionViewModel(string nameKey, bool isAscending)
        {
            Name = Localize(nameKey);
            IsAscending = isAscending;
        }

        public override string ToString() => Name;

        /// <summary>
        /// Equality compares only the localized Name and ignores IsAscending, so two items with the
        /// same name are equal whatever their direction.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is OrderDirectionViewModel vm
                && Name == vm.Name;
        }

        /// <summary>
        /// The hash uses the same Name as Equals, so equal items hash alike; a null Name hashes
        /// through the default comparer.
        /// </summary>
        public override int GetHashCode() => 539060726 + EqualityComparer<string>.Default.GetHashCode(Name);
    }
}
