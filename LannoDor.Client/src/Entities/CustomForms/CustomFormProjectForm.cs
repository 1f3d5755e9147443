using SQLite;

namespace LannoDor.Client.Entities.CustomForms;

/// <summary>
/// Stored assignment of a form (by root version) to a project.
/// </summary>
public class CustomFormProjectForm
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }

    public Guid ProjectId { get; set; }

    public long RootVersionId { get; set; }
}
