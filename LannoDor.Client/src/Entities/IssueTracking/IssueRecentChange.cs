namespace LannoDor.Client.Entities.IssueTracking;

/// <summary>
/// The "changed recently" filters of the issue list.
/// </summary>
public enum IssueRecentChange
{
    Today,
    OneToThreeDays,
    FourToSevenDays,
    SevenToFourteenDays,
}
