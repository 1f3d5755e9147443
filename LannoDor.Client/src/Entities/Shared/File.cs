namespace LannoDor.Client.Entities.Shared;

/// <summary>
/// A file attached to a workflow or an issue; its content lives in blob storage under Id.
/// </summary>
public class File : Entity
{
    public string Filename { get; set; }

    public long Size { get; set; }
}
