using Diacritics.Extensions;

namespace LannoDor.Client.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// The text lower-cased and without accents, for matching searches ("Élévation" gives
        /// "elevation"); null gives an empty string.
        /// </summary>
        public static string LowerizedNoDiacritics(this string value) =>
            string.IsNullOrEmpty(value) ? string.Empty : value.RemoveDiacritics().ToLowerInvariant();
    }
}
