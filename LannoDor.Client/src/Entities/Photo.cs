namespace LannoDor.Client.Entities;

/// <summary>
/// A photo of an issue or a photo annotation; the image itself lives in blob storage under Id and
/// Extension.
/// </summary>
public class Photo
{
    public Photo()
    {
    }

    public Photo(Guid id, Guid uploadedBy, string description, DateTimeOffset? takenOn, string extension)
    {
        Id = id;
        UploadedBy = uploadedBy;
        Description = description;
        TakenOn = takenOn;
        Extension = extension;
    }

    public Guid Id { get; set; }

    public string Description { get; set; }

    public string Extension { get; set; }

    public DateTimeOffset? TakenOn { get; set; }

    public Guid UploadedBy { get; set; }

    public bool IsSolution { get; set; }

    public bool IsActive { get; set; }
}
