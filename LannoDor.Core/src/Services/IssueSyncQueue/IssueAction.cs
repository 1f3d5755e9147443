/*
 * Plain data holder pairing an operation kind with a state string, its state type and a request
 * time.
 */
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.ViewModels.IssueTracking;

namespace LannoDor.Core.Services.IssueSyncQueue;

public class IssueAction
{
    public ActionType Operation { get; set; }
    public String State { get; set; }
    public StateType StateType { get; set; }
    public DateTimeOffset RequestDate { get; set; }
}
