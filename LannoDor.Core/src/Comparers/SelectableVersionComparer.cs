/*
 * Treats two SelectableVersionItemViewModel instances as equal when their Id values match, so the
 * same version shown by separate view model objects counts once in sets and Distinct.
 */
using LannoDor.Core.ViewModels.Browse;
using System.Collections.Generic;

namespace LannoDor.Core.Comparers
{
    public class SelectableVersionComparer : IEqualityComparer<SelectableVersionItemViewModel>
    {
        public bool Equals(SelectableVersionItemViewModel x, SelectableVersionItemViewModel y)
        {
            if (object.ReferenceEquals(x, y))
            {
                return true;
            }

            if (x == null || y == null)
            {
                return false;
            }

            // Only Id is compared; any other state on the two view models, such as selection, is
            // ignored.
            return x.Id == y.Id;
        }

        public int GetHashCode(SelectableVersionItemViewModel item)
        {
            // A null item throws NullReferenceException here, while Equals handles nulls.
            var hash = item.Id.GetHashCode();
            return hash;
        }
    }
}
