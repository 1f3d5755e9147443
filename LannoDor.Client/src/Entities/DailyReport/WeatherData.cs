/*
 * The weather for one report day. It is stored as JSON inside DailyReportWeather.
 */
namespace LannoDor.Client.Entities.DailyReport;

/// <summary>
/// The weather of a report's day at six times of day, with the day's extremes.
/// </summary>
public class WeatherData
{
    /// <summary>
    /// The six time slots run from 06:00 to 21:00 in three-hour steps. Each slot has a Temperature,
    /// a Summary and an Icon property, named by the same four-digit suffix.
    /// </summary>
    public double Temperature0600 { get; set; }

    public double Temperature0900 { get; set; }

    public double Temperature1200 { get; set; }

    public double Temperature1500 { get; set; }

    public double Temperature1800 { get; set; }

    public double Temperature2100 { get; set; }

    public string Summary0600 { get; set; }

    public string Summary0900 { get; set; }

    public string Summary1200 { get; set; }

    public string Summary1500 { get; set; }

    public string Summary1800 { get; set; }

    public string Summary2100 { get; set; }

    public string Icon0600 { get; set; }

    public string Icon0900 { get; set; }

    public string Icon1200 { get; set; }

    public string Icon1500 { get; set; }

    public string Icon1800 { get; set; }

    public string Icon2100 { get; set; }

    /// <summary>
    /// The doubles are not nullable, so a value missing from the JSON deserializes as 0 and cannot
    /// be told apart from a real 0.
    /// </summary>
    public double TemperatureLow { get; set; }

    public double TemperatureHigh { get; set; }

    public double Precipitation { get; set; }

    public double Humidity { get; set; }

    public double WindSpeed { get; set; }

    public double WindGust { get; set; }

    /// <summary>
    /// One entry per language, each matching a LanguageId to its formatted address.
    /// </summary>
    public WeatherAddress[] FormattedAddresses { get; set; }
}

/// <summary>
/// The report site's address in one language.
/// </summary>
public class WeatherAddress
{
    public string LanguageId { get; set; }

    public string FormattedAddress { get; set; }
}
