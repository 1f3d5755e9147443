namespace LannoDor.Client.Entities.Annotations;

/// <summary>
/// The unit a measurement is shown in. Project follows the project's unit system (meters, or
/// feet and inches); the others name one unit.
/// </summary>
public enum UnitList
{
    Project,
    Meter,
    Centimeters,
    Inch,
    Feet,
    Meters = Meter,
    Inches = Inch,
}
