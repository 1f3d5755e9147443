namespace LannoDor.Client.Entities;

/// <summary>
/// A photo of an issue or a photo annotation; the image itself lives in blob storage under Id and
/// Extension.
/// </summary>
public class Photo
{
    public Guid Id { get; set; }

    public string Description { get; set; }

    public string Extension { get; set; }

    public DateTimeOffset? TakenOn { get; set; }

    public Guid UploadedBy { get; set; }

    public bool IsSolution { get; set; }
}
