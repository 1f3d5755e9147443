/*
 * A takeoff snapshot's markup, stored as one row that points to its snapshot, viewport and drawing
 * tool by id. It keeps the page size, resolution and scale the shape was drawn at. IsDirty and
 * IsDeleted are the same sync pair the other takeoff rows carry.
 */
using LannoDor.Client.Interfaces;
using SQLite;

namespace LannoDor.Client.Entities.SmartPath;

/// <summary>
/// A markup (text, callout, cloud...) of a takeoff snapshot on a document viewport.
/// </summary>
public class SmartPathAnnotation : IKeyEntity, IProjectRelatedEntity, ITakeoffSnapshotEntity, IDeletableEntity, ISynchronizableEntity
{
    [PrimaryKey]
    public Guid Id { get; set; }

    public Guid ProjectId { get; set; }

    public Guid TakeoffSnapshotId { get; set; }

    public bool IsDeleted { get; set; }

    public bool IsDirty { get; set; }

    public Guid ViewportId { get; set; }

    public Guid DrawingToolId { get; set; }

    public SmartPathAnnotationType SmartPathAnnotationType { get; set; }

    public string GeometryWkt { get; set; }

    public string Text { get; set; }

    public float FontSize { get; set; }

    /// <summary>
    /// A float thickness, separate from the LineWidth enum type of the same name.
    /// </summary>
    public float LineWidth { get; set; }

    public int DocumentWidth { get; set; }

    public int DocumentHeight { get; set; }

    public int DocumentXRes { get; set; }

    public int DocumentYRes { get; set; }

    public double ScaleRatio { get; set; }

    public bool IsMetric { get; set; }
}
