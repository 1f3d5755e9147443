/*
 * Reverses the default ordering for T, so sorting with it gives descending order.
 */
using System.Collections.Generic;

namespace LannoDor.Core.Comparers
{
    public class ReverseComparer<T> : IComparer<T>
    {
        public int Compare(T x, T y)
        {
            return Comparer<T>.Default.Compare(y, x);
        }
    }
}
