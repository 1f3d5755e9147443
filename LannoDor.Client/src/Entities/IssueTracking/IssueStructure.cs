namespace LannoDor.Client.Entities.IssueTracking;

/// <summary>
/// A project's issues and their lists, changed since a date (all of them without one); RequestDate is where the next sync starts.
/// </summary>
public class IssueStructure
{
    public Issue[] Issues { get; set; }

    public IssueCategory[] IssueCategories { get; set; }

    public IssueType[] IssueTypes { get; set; }

    public IssueLocation[] IssueLocations { get; set; }

    public IssueCustomField[] IssueCustomFields { get; set; }

    public IssueCustomValue[] IssueCustomValues { get; set; }

    public DateTimeOffset? RequestDate { get; set; }
}
