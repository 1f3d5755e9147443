using LannoDor.Client.Interfaces;
using SQLite;

namespace LannoDor.Client.Entities.Shared;

/// <summary>
/// The columns every daily report and workflow row shares: who made and changed it and when,
/// whether it is published or deleted, and whether it still has to be uploaded (IsDirty).
/// </summary>
public abstract class Entity : IKeyEntity, IProjectRelatedEntity, IDeletableEntity, ISynchronizableEntity
{
    [PrimaryKey]
    public Guid Id { get; set; }

    public Guid ProjectId { get; set; }

    public Guid UserCreatedId { get; set; }

    public Guid UserModifiedId { get; set; }

    public DateTimeOffset DateCreated { get; set; }

    public DateTimeOffset DateModified { get; set; }

    public bool IsPublished { get; set; }

    public bool IsDeleted { get; set; }

    public bool IsDirty { get; set; }
}
