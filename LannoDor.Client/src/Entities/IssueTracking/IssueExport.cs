namespace LannoDor.Client.Entities.IssueTracking;

/// <summary>
/// The server's answer to an issue export request; the file is sent to the user by e-mail.
/// </summary>
public class IssueExport
{
}
