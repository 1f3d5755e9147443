namespace LannoDor.Client.Entities.CustomForms;

public class CustomFormSubmissionRequestFile
{
}
