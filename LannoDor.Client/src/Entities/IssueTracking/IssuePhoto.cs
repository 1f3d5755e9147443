/*
 * Stores an issue photo in SQLite, keyed by the Photo id through a new Id that reads and writes
 * the base one.
 */
using LannoDor.Client.Interfaces;
using SQLite;

namespace LannoDor.Client.Entities.IssueTracking;

/// <summary>
/// A photo of an issue as stored locally.
/// </summary>
public class IssuePhoto : Photo, IKeyEntity, IProjectRelatedEntity
{
    public IssuePhoto()
    {
    }

    /// <summary>
    /// Copies a Photo for storage under projectId; IssueId stays Guid.Empty, so set it before
    /// saving.
    /// </summary>
    public IssuePhoto(Photo photo, Guid projectId)
        : base(photo.Id, photo.UploadedBy, photo.Description, photo.TakenOn, photo.Extension)
    {
        IsSolution = photo.IsSolution;
        IsActive = photo.IsActive;
        ProjectId = projectId;
    }

    [PrimaryKey]
    public new Guid Id { get => base.Id; set => base.Id = value; }

    public Guid ProjectId { get; set; }

    public Guid IssueId { get; set; }
}
