namespace LannoDor.Client.Entities.Annotations;

/// <summary>
/// The measure state an annotation keeps in its Data column (as JSON).
/// </summary>
public class MeasureInfo
{
    public decimal CalibrationRatio { get; set; }

    public UnitType CalibrationUnitType { get; set; }

    public decimal HeightInPixels { get; set; }

    public decimal?[] StrokesOverride { get; set; }

    public string[] MeasuredStrokes { get; set; }

    public string MeasuredPerimeter { get; set; }

    public string MeasuredArea { get; set; }

    public bool ExcludedMeasure { get; set; }
}
