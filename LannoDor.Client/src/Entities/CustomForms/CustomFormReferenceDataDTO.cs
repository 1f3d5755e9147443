using SQLite;

namespace LannoDor.Client.Entities.CustomForms;

/// <summary>
/// A reference data set that forms can look values up in.
/// </summary>
public class CustomFormReferenceDataDTO
{
    [PrimaryKey]
    public long Id { get; set; }

    public Guid OrganizationId { get; set; }

    public int Version { get; set; }

    /// <summary>
    /// Fetched separately from the list.
    /// </summary>
    public string Content { get; set; }
}
