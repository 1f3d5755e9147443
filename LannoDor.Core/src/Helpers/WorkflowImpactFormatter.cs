using System;
using System.Globalization;
using System.Linq;

namespace LannoDor.Core.Helpers
{
    public static class WorkflowImpactFormatter
    {
        /// <summary>
        /// Display format for a cost, or <c>null</c> when there is no value.
        /// The value is inserted into the localized <c>currency_symbol</c> format, always with two
        /// decimal places in the current culture.
        /// </summary>
        public static string? FormatCost(decimal? value, Func<string, string> localize)
            => value is null
                ? null
                : string.Format(localize("currency_symbol"), value.Value.ToString("0.00", CultureInfo.CurrentCulture));

        /// <summary>
        /// Display format for a duration in days, or <c>null</c> when there is no value.
        /// Whole numbers render without decimals ("2 days"); a fractional value keeps up to four
        /// decimals minus trailing zeros ("2.5 days").
        /// </summary>
        public static string? FormatDays(decimal? value, Func<string, string> localize)
        {
            // A null value renders nothing, not zero.
            if (value is null)
                return null;

            // Only exactly 1 takes the singular, so 1.5 reads "days".
            var suffix = localize(value == 1m ? "day" : "days");
            return value.Value.ToString("0.####", CultureInfo.CurrentCulture) + " " + suffix;
        }

        /// <summary>Display format driven by the field kind: cost vs duration.</summary>
        public static string? Format(decimal? value, bool isCurrency, Func<string, string> localize)
            => isCurrency ? FormatCost(value, localize) : FormatDays(value, localize);

        /// <summary>
        /// Raw numeric text for the edit entry, without the currency symbol. <c>null</c> for empty.
        /// </summary>
        public static string? FormatForEditing(decimal? value)
            => value.HasValue ? value.Value.ToString("0.####", CultureInfo.CurrentCulture) : null;

        /// <summary>Placeholder shown when a value is empty.</summary>
        public static string Placeholder(bool isCurrency, Func<string, string> localize)
            => isCurrency ? string.Format(localize("currency_symbol"), "0.00") : string.Format(localize("x_days"), "0");

        /// <summary>
        /// Parse text into a value. Empty / whitespace means "no value" and returns true with
        /// null. Garbage returns false. Characters other than digits, signs and separators
        /// (currency symbol, whitespace) are dropped before parsing.
        /// </summary>
        public static bool TryParse(string? text, out decimal? value)
        {
            value = null;
            if (string.IsNullOrWhiteSpace(text))
                return true;

            // The current culture's separators are kept too, because some cultures use characters
            // other than '.' or ','.
            var nfi = CultureInfo.CurrentCulture.NumberFormat;
            var cleaned = new string(text.Where(c =>
                char.IsDigit(c) || c == '.' || c == ',' || c == '-' ||
                nfi.NumberDecimalSeparator.Contains(c) ||
                nfi.NumberGroupSeparator.Contains(c)).ToArray()).Trim();

            if (cleaned.Length == 0)
                return false;

            // The current culture is tried first, then invariant. Under a comma-decimal culture
            // "1.5" can therefore still parse, possibly as grouping.
            if (decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.CurrentCulture, out var parsed)
                || decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.InvariantCulture, out parsed))
            {
                value = parsed;
                return true;
            }

            return false;
        }
    }
}
