namespace LannoDor.Client.Entities.IssueTracking.Requests;

public class IssueExportContentDefinition
{
}
