using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Interfaces;
using Newtonsoft.Json;
using SQLite;

namespace LannoDor.Client.Entities;

/// <summary>
/// One drawn annotation on a document page. Path holds its strokes as JSON, Data the type's own
/// payload (photos, measure or count info) as JSON.
/// </summary>
public class Annotation : IKeyEntity, IProjectRelatedEntity, IDocumentRelatedEntity, ISynchronizableEntity, IActiveEntity
{
    [PrimaryKey]
    public Guid Id { get; set; }

    public Guid ProjectId { get; set; }

    public Guid DocumentId { get; set; }

    public Guid LayerId { get; set; }

    public Guid? GroupId { get; set; }

    public Guid OwnerId { get; set; }

    public Guid? WorkflowId { get; set; }

    public AnnotationType AnnotationType { get; set; }

    public string Type { get; set; }

    public int Page { get; set; }

    /// <summary>
    /// The page under the name some callers give it.
    /// </summary>
    [Ignore, JsonIgnore]
    public int PageIndex { get => Page; set => Page = value; }

    public int Index { get; set; }

    public int Color { get; set; }

    /// <summary>
    /// A stored size means the record keeps only the top-left point of the shape.
    /// </summary>
    public int Width { get; set; }

    public int Height { get; set; }

    /// <summary>
    /// Set on saved drawings: the drawing tool they were made with.
    /// </summary>
    public string DrawingTool { get; set; }

    public string DrawingColor { get; set; }

    public bool IsDrawingActive { get; set; }

    /// <summary>
    /// The layer a saved drawing was taken from.
    /// </summary>
    public Guid? ReferencedLayerId { get; set; }

    public float Thickness { get; set; }

    public float FontSize { get; set; }

    public float Rotation { get; set; }

    public float InitialScale { get; set; }

    public bool ShowBorder { get; set; }

    public int? LineStyle { get; set; }

    public string Text { get; set; }

    public string Path { get; set; }

    public string Data { get; set; }

    public string Source { get; set; }

    /// <summary>
    /// A new annotation is active; removing one sets it false.
    /// </summary>
    public bool IsActive { get; set; } = true;

    public bool IsClosed { get; set; }

    public bool IsDirty { get; set; }

    public bool IsIssue { get; set; }

    public IssueState IssueState { get; set; }

    public bool IsOnLatestRevision { get; set; }

    public DateTime CreatedDate { get; set; }

    /// <summary>
    /// The photos of a photo annotation, read from Data; none when Data is empty.
    /// </summary>
    public Photo[] DeserializePhotos()
    {
        return string.IsNullOrEmpty(Data) ? [] : JsonConvert.DeserializeObject<Photo[]>(Data) ?? [];
    }
}
