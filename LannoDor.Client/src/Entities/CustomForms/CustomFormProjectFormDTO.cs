namespace LannoDor.Client.Entities.CustomForms;

/// <summary>
/// A form assigned to a project, named by the root version of the form.
/// </summary>
public class CustomFormProjectFormDTO
{
    public long RootVersionId { get; set; }
}
