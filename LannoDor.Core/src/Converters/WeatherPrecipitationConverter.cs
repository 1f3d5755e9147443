/*
 * Precipitation variant of WeatherUnitConverter: it picks the precipitation format keys and keeps
 * two decimal places for both units.
 */
using System;

namespace LannoDor.Core.Converters
{
	public class WeatherPrecipitationConverter : WeatherUnitConverter
	{
		public override string MetricFormatKey => "weather_precipitation_format_metric";
		public override string ImperialFormatKey => "weather_precipitation_format_imperial";

		/// <summary>
		/// Divides by EstimateConstants.MillimetersPerInch and then rounds to two decimals.
		/// </summary>
		protected override double ConvertToImperial(double value) => Math.Round(value / EstimateConstants.MillimetersPerInch, 2);

		/// <summary>
		/// Overrides the base's rounding to whole numbers, so a metric 3.456 shows as 3.46.
		/// </summary>
		protected override double FormatMetric(double value) => Math.Round(value, 2);
	}
}
