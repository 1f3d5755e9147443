using System.Xml;
using Newtonsoft.Json;

namespace LannoDor.Client.Converters
{
    /// <summary>
    /// Durations the server writes as ISO 8601 ("P3DT4H"), possibly as a JSON string ("\"P3D\"").
    /// </summary>
    public static class Iso8601TimeSpanConverter
    {
        /// <summary>
        /// A missing value gives TimeSpan.Zero.
        /// </summary>
        public static TimeSpan FromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return TimeSpan.Zero;

            var value = json.TrimStart().StartsWith("\"") ? JsonConvert.DeserializeObject<string>(json) : json.Trim();
            return string.IsNullOrWhiteSpace(value) ? TimeSpan.Zero : XmlConvert.ToTimeSpan(value);
        }
    }
}
