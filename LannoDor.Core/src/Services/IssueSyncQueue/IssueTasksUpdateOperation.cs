/*
 * Plain data holder tying an array of issue tasks to one project and issue id.
 */
using LannoDor.Client.Entities.IssueTracking;

namespace LannoDor.Core.Services.IssueSyncQueue
{
    public class IssueTasksUpdateOperation
    {
        public Guid ProjectId { get; set; }
        public Guid IssueId { get; set; }
        public IssueTask[] IssueTasks { get; set; }
    }
}
