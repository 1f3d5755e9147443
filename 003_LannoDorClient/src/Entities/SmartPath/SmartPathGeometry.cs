using SQLite;

namespace LannoDor.Client.Entities.SmartPath;

public class SmartPathGeometry
{
    public double CustomLineWidth { get; set; }

    public string CustomSymbolTypeSize { get; set; }

    public double DepthInInches { get; set; }

    public string DisplayUnit { get; set; }

    public int DocumentHeight { get; set; }

    public int DocumentWidth { get; set; }

    public int DocumentXRes { get; set; }

    public int DocumentYRes { get; set; }

    public Guid DrawingToolId { get; set; }

    public int DropCount { get; set; }

    public double DropLengthInInches { get; set; }

    public GeometryProperty[] GeometryProperties { get; set; }

    public string GeometryWkt { get; set; }

    public double HeightInInches { get; set; }

    [PrimaryKey]
    public Guid Id { get; set; }

    public bool IsMetric { get; set; }

    public SmartPathLabel[] Labels { get; set; }

    public float LineWidth { get; set; }

    public double Multiplier { get; set; }

    public Guid ProjectId { get; set; }

    public int RiseInInches { get; set; }

    public int RunInInches { get; set; }

    public string ScaleDenominator { get; set; }

    public string ScaleNumerator { get; set; }

    public int ScaleRatio { get; set; }

    public string ScaleType { get; set; }

    public double ScaledArea { get; set; }

    public double ScaledHeight { get; set; }

    public double ScaledLength { get; set; }

    public double ScaledWidth { get; set; }

    public SmartPathAnnotationType SmartPathAnnotationType { get; set; }

    public SmartPathLabel[] Tags { get; set; }

    public Guid TakeoffSnapshotId { get; set; }

    public string TotalMeasuredQty { get; set; }

    public Guid ViewportId { get; set; }

    public double WidthInInches { get; set; }
}
