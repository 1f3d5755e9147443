namespace LannoDor.Client.Entities.CustomForms;

public class CustomFormProjectFormDTO
{
    public Guid RootVersionId { get; set; }
}
