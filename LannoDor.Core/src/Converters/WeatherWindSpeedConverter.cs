/*
 * Wind speed variant of WeatherUnitConverter, with its own format keys and a division-based
 * imperial conversion.
 */
using System;

namespace LannoDor.Core.Converters
{
	public class WeatherWindSpeedConverter : WeatherUnitConverter
	{
		public override string MetricFormatKey => "weather_wind_speed_format_metric";
		public override string ImperialFormatKey => "weather_wind_speed_format_imperial";

		/// <summary>
		/// Divides by 1.609 and rounds: 100 becomes 62.15, shown as 62.
		/// </summary>
		protected override double ConvertToImperial(double value) => Math.Round(value / 1.609);
	}
}
