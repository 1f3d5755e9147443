using System;
using System.Text.RegularExpressions;

namespace LannoDor.Client.Helpers
{
    /// <summary>
    /// Masks personal data (e-mail addresses, bearer tokens, storage signatures and other query
    /// values of urls) in text that leaves the device.
    /// </summary>
    public static class PiiSanitizer
    {
        private const string Mask = "[redacted]";

        private static readonly Regex Email = new Regex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}", RegexOptions.Compiled);
        private static readonly Regex Bearer = new Regex(@"(?i)\bbearer\s+[A-Za-z0-9\-._~+/]+=*", RegexOptions.Compiled);
        private static readonly Regex QueryValue = new Regex(@"(?<=[?&][^=&#\s]+=)[^&#\s]+", RegexOptions.Compiled);

        public static string SanitizeText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            var sanitized = Email.Replace(text, Mask);
            sanitized = Bearer.Replace(sanitized, "Bearer " + Mask);
            return QueryValue.Replace(sanitized, Mask);
        }

        /// <summary>
        /// Keeps the url's path and masks its query values (a storage signature among them).
        /// </summary>
        public static string SanitizeUrl(string url)
        {
            return string.IsNullOrEmpty(url) ? url : QueryValue.Replace(url, Mask);
        }
    }
}
