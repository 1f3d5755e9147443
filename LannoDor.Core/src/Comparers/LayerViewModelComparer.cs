/*
 * Treats two LayerViewModel instances as the same layer when their Id values match, for use in
 * sets, Distinct and other hashed lookups.
 */
using LannoDor.Core.ViewModels.Annotations;
using System.Collections.Generic;

namespace LannoDor.Core.Comparers
{
    public class LayerViewModelComparer : IEqualityComparer<LayerViewModel>
    {
        public bool Equals(LayerViewModel x, LayerViewModel y)
        {
            if (object.ReferenceEquals(x, y))
            {
                return true;
            }

            if (x == null || y == null)
            {
                return false;
            }

            // Two distinct objects with the same Id compare equal, while exactly one null gives
            // false.
            return x.Id == y.Id;
        }

        public int GetHashCode(LayerViewModel layer)
        {
            // A null layer throws NullReferenceException here.
            var hash = layer.Id.GetHashCode();
            return hash;
        }
    }
}
