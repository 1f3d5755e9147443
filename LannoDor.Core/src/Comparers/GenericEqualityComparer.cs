/*
 * Builds an IEqualityComparer from a delegate, either a key selector or a pairwise predicate, so
 * call sites can supply the equality rule inline. The key-selector constructor gives full hashing
 * support; the predicate constructor makes every hash identical, so hashed collections must fall
 * back to Equals for each pair.
 */
using System;
using System.Collections.Generic;

namespace LannoDor.Core.Comparers
{
    public class GenericEqualityComparer<T> : IEqualityComparer<T>
    {
        /// <summary>
        /// Each constructor sets exactly one of these two delegates, and the key selector is
        /// checked first.
        /// </summary>
        private Func<T, object> _compareKey;
        private Func<T, T, bool> _comparer;

        public GenericEqualityComparer(Func<T, object> compareKey)
        {
            _compareKey = compareKey;
        }

        public GenericEqualityComparer(Func<T, T, bool> comparer)
        {
            _comparer = comparer;
        }

        public bool Equals(T x, T y)
        {
            if (_compareKey != null)
            {
                // Compares the selected keys with object.Equals; if the key selector returns null
                // for x, this throws NullReferenceException.
                return _compareKey(x).Equals(_compareKey(y));
            }

            if (_comparer != null)
            {
                return _comparer(x, y);
            }

            // Reached only when a null delegate was passed to the constructor; items are then
            // never equal, not even to themselves.
            return false;
        }

        public int GetHashCode(T obj)
        {
            if (_compareKey != null)
            {
                return _compareKey(obj).GetHashCode();
            }

            if (_comparer != null)
            {
                // A predicate gives no way to hash, so every item returns 0; Equals stays correct,
                // but each lookup in a HashSet or Distinct then compares against every item
                // already in the same bucket.
                return 0;
            }

            return obj.GetHashCode();
        }
    }
}
