using SQLite;

namespace LannoDor.Client.Entities.CustomForms;

public class CustomFormDraft
{
    public string Content { get; set; }

    public DateTime DateSaved { get; set; }

    public long FormId { get; set; }

    public string FormName { get; set; }

    [PrimaryKey]
    public Guid Id { get; set; }

    public Guid OrganizationId { get; set; }
}
