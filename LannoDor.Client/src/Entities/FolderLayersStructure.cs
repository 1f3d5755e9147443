namespace LannoDor.Client.Entities;

/// <summary>
/// The folder layers of a project changed since a row version; RowVersion and RequestDate are
/// where the next sync starts.
/// </summary>
public class FolderLayersStructure
{
    public FolderLayer[] FolderLayers { get; set; }

    public byte[] RowVersion { get; set; }

    public DateTimeOffset? RequestDate { get; set; }
}
