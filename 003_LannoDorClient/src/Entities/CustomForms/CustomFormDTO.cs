using SQLite;

namespace LannoDor.Client.Entities.CustomForms;

public class CustomFormDTO
{
    public string Definition { get; set; }

    public string Description { get; set; }

    [PrimaryKey]
    public Guid Id { get; set; }

    public string Name { get; set; }

    public Guid OrganizationId { get; set; }

    public Guid RootVersionId { get; set; }

    public string Version { get; set; }
}
