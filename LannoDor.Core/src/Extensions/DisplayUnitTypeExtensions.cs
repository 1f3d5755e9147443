/*
 * Converts the display unit choice into the unit type used for measurement.
 */
using LannoDor.Client.Entities.Annotations;

namespace LannoDor.Core.Extensions
{
    public static class DisplayUnitTypeExtensions
    {
        public static UnitType ToUnitType(this DisplayUnitType measureMode)
        {
            // Starts from the default UnitType, which is returned unchanged for any display unit
            // other than MeterSquared or Meter.
            var map = default(UnitType);
            switch (measureMode)
            {
                case DisplayUnitType.MeterSquared:
                    map = UnitType.MeterSquared;
                    break;
                case DisplayUnitType.Meter:
                    map = UnitType.Meter;
                    break;
            }

            return map;
        }
    }
}
