/*
 * Compares entities by their RowId, giving equality, hashing and ordering for any type that
 * implements IEntityWithRowId<T2>, so one class serves every such entity type.
 */
using LannoDor.Client.Entities;
using System.Collections.Generic;

namespace LannoDor.Core.Comparers
{
    public class RowIdComparer<T1, T2> : IEqualityComparer<T1>, IComparer<T1>
            where T1 : IEntityWithRowId<T2>
            where T2 : notnull
    {
        public bool Equals(T1 x, T1 y)
        {
            if (object.ReferenceEquals(x, y))
            {
                return true;
            }
            if (x == null || y == null)
            {
                return false;
            }
            // Uses RowId's own Equals, so equality follows whatever T2 defines.
            return x.RowId.Equals(y.RowId);
        }

        public int GetHashCode(T1 doc)
        {
            // Hashing by RowId stays consistent with Equals; a null item throws here.
            var hash = doc.RowId.GetHashCode();
            return hash;
        }

        public int Compare(T1 x, T1 y)
        {
            // Orders by RowId ascending with no null check, so a null argument throws.
            return x.RowId.CompareTo(y.RowId);
        }
    }
}
