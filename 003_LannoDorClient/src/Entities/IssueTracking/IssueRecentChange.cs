namespace LannoDor.Client.Entities.IssueTracking;

public class IssueRecentChange
{
}
