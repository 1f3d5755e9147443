using System;
using System.Text.RegularExpressions;

namespace LannoDor.Core.Extensions;

public static class URLExtensions
{
    /// <summary>
    /// The url entry key path delimiter that separates archive path from the entry path.
    /// </summary>
    public const string ArchiveUrlPattern = "?entry=";

    /// <summary>
    /// The url entry count after splitting the url using <see cref="ArchiveUrlPattern"/>.
    /// </summary>
    public const int ArchiveUrlPatternPartCount = 2;

    /// <summary>
    /// Determines whether the url is targeting an archive file.
    /// e.g. "content.zip?entry=folder/download.html"
    /// </summary>
    public static bool IsArchiveUrl(string url)
    {
        // Case-insensitive search for the literal "?entry=" anywhere in the url.
        return Regex.IsMatch(url, Regex.Escape(ArchiveUrlPattern), RegexOptions.IgnoreCase);
    }

    public static UrlTarget GetTargetUrl(string url)
    {
        // Any http or https url counts as Blob before the archive check, so a remote url with
        // "?entry=" is still Blob.
        if (url.StartsWith("HTTP", StringComparison.OrdinalIgnoreCase)) return UrlTarget.Blob;
        if (IsArchiveUrl(url)) return UrlTarget.Archive;
        return UrlTarget.LocalDrive;
    }

    public static string[] GetArchiveAndEntryName(this string url)
    {
        // With one "?entry=" this yields ArchiveUrlPatternPartCount parts: archive path then entry
        // path.
        return Regex.Split(url, Regex.Escape(ArchiveUrlPattern), RegexOptions.IgnoreCase);
    }
}
