namespace LannoDor.Client.Entities.IssueTracking.Requests;

public class IssueExportRequest
{
}
