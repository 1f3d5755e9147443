/*
 * A takeoff snapshot's measured shape, stored as one row that points to its snapshot, viewport and
 * drawing tool by id. The row also carries the page size and resolution the shape was drawn at,
 * its scale, its display unit and its measured quantities. Template, symbol and colour fields are
 * kept as plain values. The three arrays at the end are not stored, and callers fill them.
 */
using LannoDor.Client.Interfaces;
using SQLite;

namespace LannoDor.Client.Entities.SmartPath;

/// <summary>
/// A measured shape of a takeoff snapshot on a document viewport, with its scale and measured quantities.
/// </summary>
public class SmartPathGeometry : IKeyEntity, IProjectRelatedEntity, ITakeoffSnapshotEntity, IDeletableEntity, ISynchronizableEntity
{
    [PrimaryKey]
    public Guid Id { get; set; }

    public Guid ProjectId { get; set; }

    public Guid TakeoffSnapshotId { get; set; }

    public bool IsDeleted { get; set; }

    public bool IsDirty { get; set; }

    public Guid ViewportId { get; set; }

    public Guid DrawingToolId { get; set; }

    public int TakeoffTemplateId { get; set; }

    public string TakeoffTemplateName { get; set; }

    public string SymbolTypeUnicode { get; set; }

    public string LineColor { get; set; }

    public string FillColor { get; set; }

    public SmartPathAnnotationType SmartPathAnnotationType { get; set; }

    public string GeometryWkt { get; set; }

    public int DocumentWidth { get; set; }

    public int DocumentHeight { get; set; }

    public int DocumentXRes { get; set; }

    public int DocumentYRes { get; set; }

    /// <summary>
    /// ScaleRatio, ScaleNumerator and ScaleDenominator are stored side by side; nothing here
    /// derives one from the others.
    /// </summary>
    public double ScaleRatio { get; set; }

    public double ScaleNumerator { get; set; }

    public double ScaleDenominator { get; set; }

    public string ScaleType { get; set; }

    public bool IsMetric { get; set; }

    public string DisplayUnit { get; set; }

    public double TotalMeasuredQty { get; set; }

    public double Multiplier { get; set; }

    public double ScaledLength { get; set; }

    public double ScaledArea { get; set; }

    public double ScaledWidth { get; set; }

    public double ScaledHeight { get; set; }

    public double WidthInInches { get; set; }

    public double HeightInInches { get; set; }

    public double DepthInInches { get; set; }

    public double RiseInInches { get; set; }

    public double RunInInches { get; set; }

    public int DropCount { get; set; }

    public double DropLengthInInches { get; set; }

    /// <summary>
    /// A float here, separate from the LineWidth enum type of the same name.
    /// </summary>
    public float LineWidth { get; set; }

    public double CustomLineWidth { get; set; }

    public double CustomSymbolTypeSize { get; set; }

    /// <summary>
    /// Filled locally from the labels and computed properties; not stored.
    /// </summary>
    [Ignore]
    public GeometryProperty[] GeometryProperties { get; set; }

    /// <summary>
    /// Not stored. The links between a geometry and its labels are kept as
    /// SmartPathGeometryLabelRelation rows.
    /// </summary>
    [Ignore]
    public SmartPathLabel[] Labels { get; set; }

    [Ignore]
    public SmartPathLabel[] Tags { get; set; }
}
