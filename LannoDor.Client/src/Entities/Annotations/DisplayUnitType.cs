/*
 * Names the units a measure display can use.
 */
namespace LannoDor.Client.Entities.Annotations;

public enum DisplayUnitType
{
    Inch,
    MeasurementUnits,
    Meter,
    MeterSquared,
    Mm,
    Unknown,
}
