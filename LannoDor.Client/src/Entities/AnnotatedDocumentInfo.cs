using LannoDor.Client.Interfaces;

namespace LannoDor.Client.Entities;

/// <summary>
/// Whether a document of a project carries annotations of the current user.
/// </summary>
public class AnnotatedDocumentInfo : IKeyEntity, IActiveEntity
{
    public Guid Id { get; set; }

    public Guid DocumentId { get; set; }

    public bool HasMyAnnotations { get; set; }

    public bool IsActive { get; set; }
}
