using SQLite;

namespace LannoDor.Client.Entities.SmartPath;

public class SmartPathAnnotation
{
    public string DocumentHeight { get; set; }

    public string DocumentWidth { get; set; }

    public string DocumentXRes { get; set; }

    public string DocumentYRes { get; set; }

    public float FontSize { get; set; }

    public string GeometryWkt { get; set; }

    [PrimaryKey]
    public Guid Id { get; set; }

    public bool IsMetric { get; set; }

    public float LineWidth { get; set; }

    public Guid ProjectId { get; set; }

    public string ScaleRatio { get; set; }

    public SmartPathAnnotationType SmartPathAnnotationType { get; set; }

    public Guid TakeoffSnapshotId { get; set; }

    public string Text { get; set; }

    public Guid ViewportId { get; set; }
}
