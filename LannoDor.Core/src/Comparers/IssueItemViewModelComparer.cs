/*
 * Treats two IssueItemViewModel instances as equal when their IssueDetails carry the same Id, so
 * refreshed view models for the same issue collapse together in sets and Distinct.
 */
using LannoDor.Core.ViewModels.IssueTracking;
using System.Collections.Generic;

namespace LannoDor.Core.Comparers
{
    public class IssueItemViewModelComparer : IEqualityComparer<IssueItemViewModel>
    {
        public bool Equals(IssueItemViewModel x, IssueItemViewModel y)
        {
            if (object.ReferenceEquals(x, y))
            {
                return true;
            }

            if (x == null || y == null)
            {
                return false;
            }

            // Equality and hashing both use IssueDetails.Id; a view model whose IssueDetails is
            // null throws NullReferenceException.
            return x.IssueDetails.Id == y.IssueDetails.Id;
        }

        public int GetHashCode(IssueItemViewModel issueItem)
        {
            // A null issueItem, or one with null IssueDetails, throws here.
            var hash = issueItem.IssueDetails.Id.GetHashCode();
            return hash;
        }
    }
}
