namespace LannoDor.Client.Entities.CustomForms;

/// <summary>
/// One file of a submission; the fields reference it by ContentGuid.
/// </summary>
public record CustomFormSubmissionRequestFile(string ContentGuid, byte[] Content, string ContentType, string FileName);
