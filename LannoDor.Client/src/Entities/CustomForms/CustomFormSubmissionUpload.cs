using Newtonsoft.Json;
using SQLite;

namespace LannoDor.Client.Entities.CustomForms;

/// <summary>
/// A submission waiting on the device to be uploaded; its files are spooled in a folder named by Guid. Fields and Files are kept as JSON.
/// </summary>
public class CustomFormSubmissionUpload
{
    [PrimaryKey]
    public string Guid { get; set; }

    public System.Guid OrganizationId { get; set; }

    public long FormId { get; set; }

    public CustomFormSubmissionUploadState State { get; set; }

    public int RetryCount { get; set; }

    public string LastError { get; set; }

    public DateTime? DateAdded { get; set; }

    [Ignore]
    public List<CustomFormSubmissionUploadField> Fields
    {
        get => string.IsNullOrEmpty(FieldsJson) ? [] : JsonConvert.DeserializeObject<List<CustomFormSubmissionUploadField>>(FieldsJson);
        set => FieldsJson = value == null ? null : JsonConvert.SerializeObject(value);
    }

    public string FieldsJson { get; set; }

    [Ignore]
    public List<CustomFormSubmissionUploadFile> Files
    {
        get => string.IsNullOrEmpty(FilesJson) ? [] : JsonConvert.DeserializeObject<List<CustomFormSubmissionUploadFile>>(FilesJson);
        set => FilesJson = value == null ? null : JsonConvert.SerializeObject(value);
    }

    public string FilesJson { get; set; }
}
