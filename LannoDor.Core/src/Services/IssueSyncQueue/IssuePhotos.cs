/*
 * Plain data holder tying a list of simple photo records to one project and issue id.
 */
using LannoDor.Client.Entities.IssueTracking;

namespace LannoDor.Core.Services.IssueSyncQueue
{
    public class IssuePhotos
    {
        public Guid ProjectId { get; set; }
        public Guid IssueId { get; set; }
        public IList<SimpleIssuePhoto> Photos { get; set; }
    }
}
