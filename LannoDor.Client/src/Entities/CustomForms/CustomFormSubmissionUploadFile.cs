/*
 * File metadata kept in FilesJson; unlike CustomFormSubmissionRequestFile, it holds no bytes.
 */
namespace LannoDor.Client.Entities.CustomForms;

public class CustomFormSubmissionUploadFile
{
    public string ContentGuid { get; set; }

    public string ContentType { get; set; }

    public string FileName { get; set; }
}
