using SQLite;

namespace LannoDor.Client.Entities.CustomForms;

/// <summary>
/// A form filled in part and saved on the device.
/// </summary>
public class CustomFormDraft
{
    [PrimaryKey]
    public string Id { get; set; }

    public Guid OrganizationId { get; set; }

    public long FormId { get; set; }

    public string FormName { get; set; }

    public string Content { get; set; }

    public DateTime DateSaved { get; set; }
}
