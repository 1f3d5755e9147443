namespace LannoDor.Client.Entities.IssueTracking;

/// <summary>
/// The general filters of the issue list.
/// </summary>
public enum IssueGeneral
{
    RelevantToMe,
    CreatedByMe,
    FlaggedItems,
    MayComplete,
}
