/*
 * Temperature variant of WeatherUnitConverter, with its own format keys and a Celsius to
 * Fahrenheit conversion.
 */
using System;

namespace LannoDor.Core.Converters
{
	public class WeatherTemperatureConverter : WeatherUnitConverter
	{
		public override string MetricFormatKey => "weather_temperature_format_metric";
		public override string ImperialFormatKey => "weather_temperature_format_imperial";

		/// <summary>
		/// Example: 20 becomes 20 × 1.8 + 32 = 68; the result is rounded to a whole number.
		/// </summary>
		protected override double ConvertToImperial(double value) => Math.Round(value * 1.8 + 32.0);
	}
}
