/*
 * Treats SheetText records as equal when they belong to the same document, so Distinct with this
 * comparer keeps only one SheetText per document.
 */
using LannoDor.Client.Entities.SheetText;
using System.Collections.Generic;

namespace LannoDor.Core.Comparers
{
    public class SheetTextDocumentComparer : IEqualityComparer<SheetText>
    {
        public bool Equals(SheetText? x, SheetText? y)
        {
            if (object.ReferenceEquals(x, y))
            {
                return true;
            }
            if (x == null || y == null)
            {
                return false;
            }
            // Example: texts with Id 1 and Id 2 that share DocumentRowId 7 are equal here, so
            // Distinct keeps only the first.
            return x.DocumentRowId == y.DocumentRowId;
        }

        public int GetHashCode(SheetText sheetText)
        {
            // Hashing by DocumentRowId matches Equals; a null argument throws.
            var hash = sheetText.DocumentRowId.GetHashCode();
            return hash;
        }
    }
}
