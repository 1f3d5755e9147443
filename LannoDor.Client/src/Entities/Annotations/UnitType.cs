/*
 * Unit systems; IMPERIAL and METRIC are aliases with the same values as Imperial and Metric.
 */
namespace LannoDor.Client.Entities.Annotations;

public enum UnitType
{
    None,
    Architecture,
    Imperial,
    Inch,
    Meter,
    MeterSquared,
    Metric,
    Mm,
    US,
    Undefined,
    Unknown,
    IMPERIAL = Imperial,
    METRIC = Metric,
}
