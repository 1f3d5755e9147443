/*
 * Treats two SheetText records as the same when their Id values match, so hashed collections keep
 * one entry per Id.
 */
using LannoDor.Client.Entities.SheetText;
using System.Collections.Generic;

namespace LannoDor.Core.Comparers
{
    public class SheetTextComparer : IEqualityComparer<SheetText>
    {
        public bool Equals(SheetText x, SheetText y)
        {
            if (object.ReferenceEquals(x, y))
            {
                return true;
            }
            if (x == null || y == null)
            {
                return false;
            }
            // Exactly one null argument gives false, and two nulls were already treated as equal
            // above.
            return x.Id == y.Id;
        }

        public int GetHashCode(SheetText sheetText)
        {
            // Hash uses Id alone, matching Equals; a null argument throws.
            var hash = sheetText.Id.GetHashCode();
            return hash;
        }
    }
}
