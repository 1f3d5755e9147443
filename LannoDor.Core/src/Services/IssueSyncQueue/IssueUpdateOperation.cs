/*
 * Plain data holder carrying a property name, its new and old untyped values, and project and
 * issue ids.
 */
namespace LannoDor.Core.Services.IssueSyncQueue
{
    public class IssueUpdateOperation
    {
        public String Property { get; set; }
        public Object Value { get; set; }
        public Object OldValue { get; set; }
        public Guid ProjectId { get; set; }
        public Guid IssueId { get; set; }
    }
}
