/*
 * Builds one regex matching any highlight term, after giving text and terms the same optional
 * diacritic removal and lowercasing.
 */
using System.Text.RegularExpressions;
using Diacritics.Extensions;

namespace LannoDor.Core.Helpers;

public static class RegexUtilities
{
    public static Match GetTextHighlightMatchIterator(string text, IEnumerable<string> highlightedTerms, bool ignoreDiacritics, bool ignoreCase)
    {
        var pageText = text;
        var searchTerms = highlightedTerms;
        if (ignoreDiacritics)
        {
            pageText = pageText.RemoveDiacritics();
            searchTerms = searchTerms.Select(t => t.RemoveDiacritics());
        }

        if (ignoreCase)
        {
            pageText = pageText.ToLowerInvariant();
            searchTerms = searchTerms.Select(t => t.ToLowerInvariant());
        }

        // Longest terms go first because alternatives are tried left to right, so "plan" cannot
        // win where "planning" matches; Regex.Escape makes each term literal.
        var unionPattern = string.Join("|", searchTerms.OrderByDescending(s => s.Length).Select(Regex.Escape));
        var highlightRegex = new Regex($"({unionPattern})");
        return highlightRegex.Match(pageText);
    }
}
