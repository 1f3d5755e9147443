using SQLite;

namespace LannoDor.Client.Entities.CustomForms;

public class CustomFormReferenceDataDTO
{
    public string Content { get; set; }

    [PrimaryKey]
    public Guid Id { get; set; }

    public Guid OrganizationId { get; set; }

    public string Version { get; set; }
}
