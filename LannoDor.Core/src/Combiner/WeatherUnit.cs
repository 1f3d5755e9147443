/*
 * Plain holder pairing a UnitType with a numeric value; WeatherUnitCombiner builds it and the
 * weather converters read it.
 */
using LannoDor.Client.Entities.Annotations;

namespace LannoDor.Core.Combiner
{
	public class WeatherUnit
	{
		public UnitType UnitType { get; set; }
		public double Value { get; set; }
	}
}
