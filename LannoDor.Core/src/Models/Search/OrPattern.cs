using LannoDor.Client.Extensions;
using LannoDor.Core.Interfaces;

namespace LannoDor.Core.Models.Search;

/// <summary>
/// Matches a text that contains any of the keywords.
/// </summary>
public class OrPattern : ISearchPattern
{
    public OrPattern(string[] keywords)
    {
        Keywords = keywords;
    }

    public string[] Keywords { get; }

    public bool IsMatch(string searchText)
    {
        var text = searchText?.LowerizedNoDiacritics() ?? string.Empty;
        return Keywords.Any(text.Contains);
    }
}
