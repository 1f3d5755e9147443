using SQLite;

namespace LannoDor.Client.Entities.CustomForms;

/// <summary>
/// A custom form of an organization, as its catalog lists it and as stored locally.
/// </summary>
public class CustomFormDTO
{
    [PrimaryKey]
    public long Id { get; set; }

    public Guid OrganizationId { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public int Version { get; set; }

    public long RootVersionId { get; set; }

    /// <summary>
    /// The form's definition in the format the form renderer asks for; fetched separately.
    /// </summary>
    public string Definition { get; set; }
}
