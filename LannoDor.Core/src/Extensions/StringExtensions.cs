using LannoDor.Client.Extensions;
using System.IdentityModel.Tokens.Jwt;
using System.Text.RegularExpressions;

namespace LannoDor.Core.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// Appends "(1)" when the name has no trailing "(n)", otherwise increments it, e.g. "Plan(2)"
    /// becomes "Plan(3)" and "Plan" becomes "Plan(1)".
    /// </summary>
    public static string ChangeDuplicatedName(this string duplicateName)
    {
        var nameExtension = "(1)";
        var joinedName = string.Join(string.Empty, [duplicateName, nameExtension]);
        // Only a number in parentheses at the very end counts, so "A(2)b" gets "(1)" appended.
        var regexParentheses = new Regex(@"\((\d+)\)$");
        var matchDuplicatedNumber = regexParentheses.Match(duplicateName);
        var duplicatedNumberInName = matchDuplicatedNumber.Value;

        if (string.IsNullOrEmpty(duplicatedNumberInName))
            return joinedName;

        var duplicatedNumberInNameWithoutParentheses = duplicatedNumberInName.Trim('(', ')');

        // Extract the number from the filename
        if (int.TryParse(duplicatedNumberInNameWithoutParentheses, out int number))
        {
            // Increment the number
            number++;

            // Construct the new filename with the incremented number inside parentheses
            var newDuplicatedNumberInName = duplicatedNumberInName.Replace(duplicatedNumberInNameWithoutParentheses, number.ToString());

            // Remove and Insert at the match index replace only the trailing group, not an
            // identical earlier "(n)".
            duplicateName = duplicateName.Remove(matchDuplicatedNumber.Index, matchDuplicatedNumber.Length);
            return duplicateName.Insert(matchDuplicatedNumber.Index, newDuplicatedNumberInName);
        }

        // Reached when the digits overflow int, so the name falls back to getting "(1)" appended.
        return joinedName;
    }

    public static bool IsEmailAddress(this string email)
    {
        if (string.IsNullOrEmpty(email)) return false;
        // Accepts a dotted local part and either a domain ending in a 2 to 63 letter label or a
        // dotted four-number IP form.
        var emailRegex = new Regex(@"^[\w!#$%&'*+\-/=?\^_`{|}~]+(\.[\w!#$%&'*+\-/=?\^_`{|}~]+)*@((([\-\w]+\.)+[a-zA-Z]{2,63})|(([0-9]{1,3}\.){3}[0-9]{1,3}))$");
        var result = emailRegex.Match(email);
        return result.Success;
    }

    /// <summary>
    /// The constant first key only creates an ordered sequence so the pattern and name keys can be
    /// chained with ThenBy.
    /// </summary>
    public static IOrderedEnumerable<T> SortByPatternsAndName<T>(this IEnumerable<T> source, Func<T, string> keySelector, IList<string> patterns)
    {
        return source
            .OrderBy(x => 1)
            .ThenByPatternsAndName(keySelector, patterns);
    }

    public static IOrderedEnumerable<T> ThenByPatternsAndName<T>(this IOrderedEnumerable<T> source, Func<T, string> keySelector, IList<string> patterns)
    {
        if (patterns != null && patterns.Any())
        {
            // Longer patterns are tried first so a more specific prefix wins; equal lengths keep
            // list order.
            var query = patterns
                .Select((pattern, index) => new { pattern, index })
                .OrderByDescending(x => x.pattern.Length)
                .ThenBy(x => x.index);

            // The key is upper-cased before StartsWith, so patterns must be upper case to match;
            // unmatched items sort last via int.MaxValue.
            return source
                .ThenBy(x => query
                    .FirstOrDefault(p => keySelector(x)
                        .ToUpperInvariant()
                        .StartsWith(p.pattern))?.index ?? int.MaxValue)
                .ThenBy(x => keySelector(x).AsSortableBusinessName());
        }

        return source.ThenBy(x => keySelector(x).AsSortableBusinessName());
    }

    public static string AsSortableBusinessName(this string thisString)
    {
        // Splits into letter runs, digit runs, dot runs and single other characters so number runs
        // can be padded.
        Regex regex = new Regex("[a-zA-Z]+|\\d+|\\.+|.");
        // Pads number runs to 8 digits so they compare numerically as text, e.g. "2" becomes
        // "00000002" and sorts before "10".
        return string.Concat(regex
                .Matches(thisString)
                .Cast<Match>()
                .Select(m => m.Value.StartsWith("9") || m.Value.CompareTo("0") >= 0 && m.Value.CompareTo("9") <= 0 ? m.Value.PadLeft(8, '0') : m.Value));
    }

    public static JwtSecurityToken ToJwt(this string token)
    {
        // A compact JWT has exactly three dot-separated parts; anything else, or a parse failure,
        // yields null.
        if (token != null && token.Count(x => x == '.') == 2)
        {
            try
            {
                return new JwtSecurityToken(token);
            }
            catch { }
        }

        return null;
    }

    public static IEnumerable<string> GetKeywordsFromQuery(this string searchQuery)
    {
        // Returns null for a null query; keywords are split on spaces only and normalised by
        // LowerizedNoDiacritics.
        return searchQuery?.Split([' '], StringSplitOptions.RemoveEmptyEntries)
                                          .Select(kw => kw.LowerizedNoDiacritics());
    }

    /// <summary>
    /// The Safe conversions never throw; invalid input yields Guid.Empty, null, the enum default, 0
    /// or false.
    /// </summary>
    public static Guid SafeToGuid(this string guid) => Guid.TryParse(guid, out Guid result) ? result : new Guid();
    public static Guid? SafeToNullableGuid(this string guid) => Guid.TryParse(guid, out Guid result) ? result : null;
    public static T SafeToEnum<T>(this string @enum) where T : struct, Enum => Enum.TryParse<T>(@enum, out T result) ? result : default;
    public static int SafeToInt(this string value) => int.TryParse(value, out var result) ? result : 0;
    public static bool SafeToBool(this string value) => bool.TryParse(value, out var result) && result;

    public static bool IsValidUrlProtocol(this string url) => !string.IsNullOrEmpty(url) && (url.StartsWith("http://") || url.StartsWith("https://"));

    public static string AsHttps(this string url) => url.IsValidUrlProtocol() ? url : $"https://{url}";

    /// <summary>
    /// Returns the <see cref="DateTimeOffset"/> instance of a given string with exif date time in the format yyyy:MM:dd HH:mm:ss,
    /// where yyyy is the year, first MM is the month, dd is the day, HH is the hour in 24-hour format, second MM
    /// is minutes, and ss is seconds.
    /// </summary>
    /// <param name="exifDateTime">
    ///     The exif date time in the format yyyy:MM:dd HH:mm:ss
    ///     e.g. '2024:09:24 14:57:06' for 24 September 2024 at 2:57:06PM
    /// </param>
    /// <param name="offset">The offset to be added to the date time in the format +-HH:mm, +-hh:mm, +-HH, or +-hh</param>
    public static DateTimeOffset? ToDateTimeOffset(this string exifDateTime, string offset = null)
    {
        if (string.IsNullOrWhiteSpace(exifDateTime)) return null;

        var exifDateTimeSplit = exifDateTime.Split(' ');
        if (exifDateTimeSplit.Length != 2) return null;

        // EXIF separates the date with colons; converting to slashes lets invariant-culture
        // parsing read it, e.g. "2024:09:24" becomes "2024/09/24".
        var date = exifDateTimeSplit[0].Replace(":", "/");
        // EXIF strings can carry trailing NUL characters which would break parsing.
        var time = exifDateTimeSplit[1].Trim('\0');

        if (string.IsNullOrWhiteSpace(offset))
        {
            // Parsed outside the try, so a malformed date returns null here when no offset is given.
            if (!DateTimeOffset.TryParse(date + " " + time, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var timeWithLocalOffset))
                return null;
            // Uses the local offset in effect at that date, so daylight saving is applied for the
            // photo's own time.
            var localOffset = TimeZoneInfo.Local.GetUtcOffset(timeWithLocalOffset);
            offset = (localOffset < TimeSpan.Zero ? "-" : "+") + localOffset.ToString(@"hh\:mm");
        }

        try
        {

            var timeWithOffset = DateTimeOffset.Parse($"{date} {time} {offset}", System.Globalization.CultureInfo.InvariantCulture);
            return timeWithOffset;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Determines whether the file has jpg or jpeg extension.
    /// </summary>
    /// <param name="fileName">Name of the file. It can alse be a path.</param>
    public static bool IsJpeg(this string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return false;
        var fileNameLower = fileName.ToLower();
        return fileNameLower.EndsWith(".jpg") || fileNameLower.EndsWith(".jpeg");
    }

    /// <summary>
    /// Null passes through; strings longer than the limit, 2000 by default, are cut to that length.
    /// </summary>
    public static string Truncate(this string input, int length = 2000) => input != null && input.Length > length ? input.Substring(0, length) : input;

    public static bool HasValidNumericInput(this string text, int maxLength)
    {
        // Throws on null text; allows an optional leading minus and at most one dot, so "-", "."
        // and "" are accepted.
        return text.Length <= maxLength && Regex.IsMatch(text, @"^[-]?(\d*|\d*\.\d*)$");
    }



}
