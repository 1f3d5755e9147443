/*
 * Base class for the weather converters: it takes a WeatherUnit, picks a metric or imperial format
 * string by unit type, and fills it with the value after subclass-specific rounding or conversion.
 * Subclasses supply the two format keys and the imperial conversion, and may override the metric
 * rounding. Format strings are looked up through the plural language binder on first use and
 * cached on the instance.
 */
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Combiner;
using LannoDor.Core.Services;
using MvvmCross;
using MvvmCross.Converters;
using System;
using System.Globalization;

namespace LannoDor.Core.Converters
{
	public abstract class WeatherUnitConverter : MvxValueConverter<WeatherUnit>
	{
		/// <summary>
		/// Null until first read; once filled, later language changes are not picked up by this
		/// instance.
		/// </summary>
		private string _metricFormat;

		public abstract string MetricFormatKey { get; }
		public string MetricFormat
		{
			// Resolves the binder and looks up the key only on the first read; setting the
			// property beforehand skips the lookup.
			get => _metricFormat ?? (_metricFormat = Mvx.IoCProvider.Resolve<IMvxPluralLanguageBinder>().GetText(MetricFormatKey));
			set => _metricFormat = value;
		}

		private string _imperialFormat;

		public abstract string ImperialFormatKey { get; }
		public string ImperialFormat
		{
			get => _imperialFormat ?? (_imperialFormat = Mvx.IoCProvider.Resolve<IMvxPluralLanguageBinder>().GetText(ImperialFormatKey));
			set => _imperialFormat = value;
		}


		protected override object Convert(WeatherUnit weather, Type targetType, object parameter, CultureInfo culture)
		{
			switch (weather.UnitType)
			{
				case UnitType.METRIC:
					// Invariant culture makes the number always use a period as the decimal mark,
					// whatever the device language.
					return string.Format(CultureInfo.InvariantCulture, MetricFormat, FormatMetric(weather.Value));
				case UnitType.IMPERIAL:
					return string.Format(CultureInfo.InvariantCulture, ImperialFormat, ConvertToImperial(weather.Value));
				default:
					// Any other unit type returns the raw double, not formatted text.
					return weather.Value;
			}
		}

		/// <summary>
		/// Default rounding to whole numbers uses midpoint-to-even, so 12.6 becomes 13 and 2.5
		/// becomes 2.
		/// </summary>
		protected virtual double FormatMetric(double value) => Math.Round(value);

		/// <summary>
		/// Each subclass converts the metric value to its imperial unit and chooses its own
		/// rounding.
		/// </summary>
		protected abstract double ConvertToImperial(double value);
	}
}
