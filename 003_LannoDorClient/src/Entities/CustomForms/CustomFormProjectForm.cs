namespace LannoDor.Client.Entities.CustomForms;

public class CustomFormProjectForm
{
    public Guid ProjectId { get; set; }

    public long RootVersionId { get; set; }
}
