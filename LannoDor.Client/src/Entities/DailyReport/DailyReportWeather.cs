/*
 * The weather for a daily report, stored as a SQLite row. The weather details live only as a JSON
 * string column; WeatherData parses that string on each read and writes it back on each set.
 */
using LannoDor.Client.Interfaces;
using Newtonsoft.Json;
using SQLite;

namespace LannoDor.Client.Entities.DailyReport;

/// <summary>
/// The weather a daily report shows. WeatherData is kept as JSON in WeatherDataString.
/// </summary>
public class DailyReportWeather : IKeyEntity, IProjectRelatedEntity, IDeletableEntity, IDailyReportEntity
{
    [PrimaryKey]
    public Guid Id { get; set; }

    public Guid ProjectId { get; set; }

    public Guid DailyReportId { get; set; }

    public bool IsPublished { get; set; }

    public bool IsDeleted { get; set; }

    public DateTimeOffset? DateRequested { get; set; }

    [Ignore]
    public WeatherData WeatherData
    {
        // A null or empty string gives null rather than an empty WeatherData. Each read
        // deserializes a new object, so changing the returned object does not change the stored
        // string; set the property again to save the change.
        get => string.IsNullOrEmpty(WeatherDataString) ? null : JsonConvert.DeserializeObject<WeatherData>(WeatherDataString);
        set => WeatherDataString = value == null ? null : JsonConvert.SerializeObject(value);
    }

    /// <summary>
    /// Kept out of the JSON, so the serialized form carries WeatherData as a nested object. Reading
    /// that JSON back goes through the setter, which fills this string again.
    /// </summary>
    [JsonIgnore]
    public string WeatherDataString { get; set; }
}
