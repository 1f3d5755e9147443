namespace LannoDor.Client.Entities.CustomForms;

public class CustomFormSubmissionUpload
{
    public DateTimeOffset? DateAdded { get; set; }

    public string Fields { get; set; }

    public string Files { get; set; }

    public long FormId { get; set; }

    public string Guid { get; set; }

    public string LastError { get; set; }

    public Guid OrganizationId { get; set; }

    public int RetryCount { get; set; }

    public CustomFormSubmissionUploadState State { get; set; }
}
