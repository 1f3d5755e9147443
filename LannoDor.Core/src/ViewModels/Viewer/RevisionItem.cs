namespace LannoDor.Core.ViewModels.Viewer;

/// <summary>
/// One revision row of a document's history as the revision lists show it; Action is null for
/// the revision already on screen.
/// </summary>
public class RevisionItem
{
    public string RevisionName { get; set; }

    public string VersionName { get; set; }

    public DateTimeOffset VersionDate { get; set; }

    public DateTimeOffset? UploadedOn { get; set; }

    public string By { get; set; }

    public string UploadedBy { get; set; }

    public string UploadedOnFormatted { get; set; }

    public bool IsCurrentRevision { get; set; }

    public string IsCurrentFormatted { get; set; }

    public bool ShowOriginalBadge { get; set; }

    public bool ShowReuploadedIcon { get; set; }

    public string OriginalBadgeText { get; set; }

    public Func<Task> Action { get; set; }
}
