/*
 * One field name and value of a spooled submission, kept in FieldsJson.
 */
namespace LannoDor.Client.Entities.CustomForms;

public class CustomFormSubmissionUploadField
{
    public string Name { get; set; }

    public string Value { get; set; }
}
