namespace LannoDor.Client.Entities.IssueTracking.Requests;

/// <summary>
/// Asks the server to export issues as a file of MimeType (PDF or spreadsheet).
/// </summary>
public class IssueExportRequest
{
    public string MimeType { get; set; }

    public IssueExportContentDefinition ContentDefinition { get; set; }
}
