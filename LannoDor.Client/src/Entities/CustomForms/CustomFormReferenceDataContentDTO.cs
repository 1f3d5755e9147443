namespace LannoDor.Client.Entities.CustomForms;

/// <summary>
/// The content of one reference data set.
/// </summary>
public class CustomFormReferenceDataContentDTO
{
    public string Content { get; set; }
}
