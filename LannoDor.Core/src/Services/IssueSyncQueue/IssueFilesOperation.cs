/*
 * Plain data holder tying an array of issue files to one project and issue id.
 */
using LannoDor.Client.Entities.IssueTracking;

namespace LannoDor.Core.Services.IssueSyncQueue
{
    public class IssueFilesOperation
    {
        public Guid ProjectId { get; set; }
        public Guid IssueId { get; set; }
        public IssueFile[] IssueFiles { get; set; }
    }
}
