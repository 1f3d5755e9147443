namespace LannoDor.Client.Entities.CustomForms;

public class CustomFormSubmissionRequest
{
    public string Fields { get; set; }

    public string Files { get; set; }
}
