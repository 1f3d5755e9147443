namespace LannoDor.Client.Entities.Shared;

/// <summary>
/// A photo attached to a daily report or a workflow; ProjectPhotoId names the stored image.
/// </summary>
public class Photo : Entity
{
    public Guid ProjectPhotoId { get; set; }

    public string Name { get; set; }

    public string Notes { get; set; }

    public string Extension { get; set; }

    public DateTimeOffset? TakenOn { get; set; }

    public Guid UserUploadedId { get; set; }
}
