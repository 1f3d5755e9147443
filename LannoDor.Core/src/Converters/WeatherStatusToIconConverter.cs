/*
 * Maps a WeatherStatus to an icon resource string, so the view can show the matching weather
 * status icon.
 */
using MvvmCross.Converters;
using LannoDor.Core.Enums.DailyReport;
using System;
using System.Globalization;

namespace LannoDor.Core.Converters
{
	public class WeatherStatusToIconConverter : MvxValueConverter<WeatherStatus>
	{
		protected override object Convert(WeatherStatus value, Type targetType, object parameter, CultureInfo culture)
		{
			switch (value)
			{
				// Future and any value not listed, the default case, return the same icon.
				case WeatherStatus.Future:
					return "res:icon_weather_none";
				case WeatherStatus.Offline:
					return "res:icon_weather_offline";
				case WeatherStatus.Unavailable:
					return "res:icon_weather_unavailable";
				case WeatherStatus.LocationUnavailable:
					// LocationUnavailable shows the settings icon rather than a weather icon.
					return "res:icon_settings";
				default:
					// Any other value, including values added to WeatherStatus later, falls back
					// to the none icon instead of failing.
					return "res:icon_weather_none";
			}
		}
	}
}
