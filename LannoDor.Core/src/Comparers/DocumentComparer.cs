/*
 * Treats two Document instances as the same when their Id values match, for equality, hashing and
 * ordering, so sets, Distinct and sorting group and order documents by Id rather than by
 * reference.
 */
using LannoDor.Client.Entities;
using System.Collections.Generic;

namespace LannoDor.Core.Comparers
{
    public class DocumentComparer : IEqualityComparer<Document>, IComparer<Document>
    {
        public bool Equals(Document x, Document y)
        {
            if (object.ReferenceEquals(x, y))
            {
                return true;
            }
            // Reached only when the references differ, so exactly one null argument means not
            // equal, while two nulls were already caught by ReferenceEquals.
            if (x == null || y == null)
            {
                return false;
            }
            return x.Id == y.Id;
        }

        public int GetHashCode(Document doc)
        {
            // Hashing by Id keeps this consistent with Equals; a null document throws
            // NullReferenceException here.
            var hash = doc.Id.GetHashCode();
            return hash;
        }

        public int Compare(Document x, Document y)
        {
            // Orders by Id ascending; unlike Equals, a null argument throws here.
            return x.Id.CompareTo(y.Id);
        }
    }
}
