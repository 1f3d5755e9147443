/*
 * Unit.From scales lengths once, surfaces twice and volumes three times.
 */
namespace LannoDor.Client.Entities.Annotations;

public enum MeasureType
{
    Length,
    Surface,
    Volume,
}
