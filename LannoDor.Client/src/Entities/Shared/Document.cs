using SQLite;

namespace LannoDor.Client.Entities.Shared;

/// <summary>
/// A project document linked to a daily report or a workflow. LinkedDocument is filled locally
/// from the project's documents and is not stored.
/// </summary>
public class Document : Entity
{
    public string Notes { get; set; }

    public bool IsViewable { get; set; }

    public Guid? ParentFolderId { get; set; }

    [Ignore]
    public Entities.Document LinkedDocument { get; set; }
}
