/*
 * Treats two UserSession values as equal only when both Id and Duration match, so a session whose
 * Duration changed counts as a different item.
 */
using LannoDor.Database.Entities;
using System.Collections.Generic;

namespace LannoDor.Core.Comparers
{
    public class UserSessionDirtyEqualityComparer : IEqualityComparer<UserSession>
    {
        public bool Equals(UserSession? x, UserSession? y)
        {
            // Two nulls are equal, since both sides become null, while a null and a session are
            // not.
            return x?.Id == y?.Id && x?.Duration == y?.Duration;
        }

        public int GetHashCode(UserSession session)
        {
            // Hashing by Id alone stays consistent, since equal sessions always share an Id; a
            // null session throws here.
            return session.Id.GetHashCode();
        }
    }
}
