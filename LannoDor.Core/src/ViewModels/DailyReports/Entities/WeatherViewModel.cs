/*
 * Wraps one daily report weather record for display: temperatures, condition keys and icon paths
 * for six fixed times of day, daily figures, and a localized last-updated line. Each value is read
 * from the wrapped record on every access, so nothing is cached or announced, and a missing
 * WeatherData yields zeros and bare key prefixes instead of errors.
 */
using Extensions;
using MvvmCross.Localization;
using MvvmCross.Plugin.ResxLocalization;
using MvvmCross.ViewModels;
using LannoDor.Client;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Core.ViewModelsContext;
using System;
using System.Linq;

namespace LannoDor.Core.ViewModels.DailyReports.Entities
{
    public class WeatherViewModel : MvxNotifyPropertyChanged, IKeyObject
    {
        private readonly MvxResxTextProvider _textProvider;
        private readonly DailyReportWeather _source;

        public Guid Id => _source.Id;
        public DateTimeOffset? LastRequested => _source.DateRequested;
        public string LastUpdatedFormatted => LastUpdated(_textProvider.CurrentLanguage);

        /// <summary>
        /// A missing WeatherData reads as 0 here and in the daily figures below; IsValid tells that
        /// apart from a real zero reading.
        /// </summary>
        public double Temperature0600 => _source.WeatherData?.Temperature0600 ?? 0;
        public double Temperature0900 => _source.WeatherData?.Temperature0900 ?? 0;
        public double Temperature1200 => _source.WeatherData?.Temperature1200 ?? 0;
        public double Temperature1500 => _source.WeatherData?.Temperature1500 ?? 0;
        public double Temperature1800 => _source.WeatherData?.Temperature1800 ?? 0;
        public double Temperature2100 => _source.WeatherData?.Temperature2100 ?? 0;


        /// <summary>
        /// Builds a resource key by replacing spaces, so "partly cloudy" gives
        /// "weather_condition_partly_cloudy"; with no data, concatenating null leaves just
        /// "weather_condition_".
        /// </summary>
        public string Summary0600 => "weather_condition_" + _source.WeatherData?.Summary0600?.Replace(' ', '_');
        public string Summary0900 => "weather_condition_" + _source.WeatherData?.Summary0900?.Replace(' ', '_');
        public string Summary1200 => "weather_condition_" + _source.WeatherData?.Summary1200?.Replace(' ', '_');
        public string Summary1500 => "weather_condition_" + _source.WeatherData?.Summary1500?.Replace(' ', '_');
        public string Summary1800 => "weather_condition_" + _source.WeatherData?.Summary1800?.Replace(' ', '_');
        public string Summary2100 => "weather_condition_" + _source.WeatherData?.Summary2100?.Replace(' ', '_');

        /// <summary>
        /// Same scheme for icons with dashes replaced, so "clear-day" becomes
        /// "res:icon_weather_clear_day"; the prefix alone comes back when no icon is set.
        /// </summary>
        public string Icon0600 => "res:icon_weather_" + _source.WeatherData?.Icon0600?.Replace('-', '_');
        public string Icon0900 => "res:icon_weather_" + _source.WeatherData?.Icon0900?.Replace('-', '_');
        public string Icon1200 => "res:icon_weather_" + _source.WeatherData?.Icon1200?.Replace('-', '_');
        public string Icon1500 => "res:icon_weather_" + _source.WeatherData?.Icon1500?.Replace('-', '_');
        public string Icon1800 => "res:icon_weather_" + _source.WeatherData?.Icon1800?.Replace('-', '_');
        public string Icon2100 => "res:icon_weather_" + _source.WeatherData?.Icon2100?.Replace('-', '_');


        public double TemperatureLow => _source.WeatherData?.TemperatureLow ?? 0;
        public double TemperatureHigh => _source.WeatherData?.TemperatureHigh ?? 0;
        public double Precipitation => _source.WeatherData?.Precipitation ?? 0;
        public double Humidity => _source.WeatherData?.Humidity ?? 0;
        public double WindSpeed => _source.WeatherData?.WindSpeed ?? 0;
        public double WindGust => _source.WeatherData?.WindGust ?? 0;

        public bool IsValid => _source.WeatherData != null;

        public WeatherViewModel(DailyReportWeather source, MvxResxTextProvider textProvider)
        {
            _source = source ?? throw new System.ArgumentNullException();
            _textProvider = textProvider;
        }

        

        private string LastUpdated(System.Globalization.CultureInfo cultureInfo)
        {
            var dateTimeOffset = _source.DateRequested;

            // No request time gives an empty string, not a template with blanks.
            if (!dateTimeOffset.HasValue)
                return string.Empty;

            // Shown in the device's local time zone, with date and time formatted by the same
            // culture so weekday and month names match the language.
            var requestDateTime = dateTimeOffset.Value.ToLocalTime();
            var dateFormatted = requestDateTime.ToString("ddd MMM dd, yyyy", cultureInfo);
            var timeFormatted = requestDateTime.ToString("t", cultureInfo);

            // Takes the first address whose LanguageId starts with the culture name, so culture
            // "fr" matches "fr-FR" but "fr-FR" does not match a plain "fr"; no match leaves
            // address null.
            var address = _source.WeatherData?.FormattedAddresses?.Safe()
                             .FirstOrDefault(fa => fa.LanguageId.StartsWith(cultureInfo.Name));

            // The localized template gets the joined date and time as argument 0 and the address,
            // possibly null, as argument 1.
            var formatted = string.Format(_textProvider.GetText("weather_lastupdated"), dateFormatted + " - " + timeFormatted, address?.FormattedAddress);

            return formatted;
        }
    }
}
