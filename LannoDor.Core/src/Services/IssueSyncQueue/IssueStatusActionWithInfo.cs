/*
 * Plain data holder grouping a status action, an issue, a comment string and a list of photo ids,
 * with no logic of its own.
 */
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.ViewModels.IssueTracking;

namespace LannoDor.Core.Services.IssueSyncQueue
{
    public class IssueStatusActionWithInfo
    {
        public IssueStatusAction Action { get; set; }
        public Issue Issue { get; set; }
        public String Comment { get; set; }
        public IList<Guid> PhotoIds { get; set; }
    }
}
