namespace LannoDor.Client.Entities.CustomForms;

public class CustomFormSubmissionUpload
{
}
