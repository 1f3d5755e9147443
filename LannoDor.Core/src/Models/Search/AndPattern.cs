using LannoDor.Client.Extensions;
using LannoDor.Core.Interfaces;

namespace LannoDor.Core.Models.Search;

/// <summary>
/// Matches a text that contains every keyword.
/// </summary>
public class AndPattern : ISearchPattern
{
    public AndPattern(string[] keywords)
    {
        Keywords = keywords;
    }

    public string[] Keywords { get; }

    public bool IsMatch(string searchText)
    {
        var text = searchText?.LowerizedNoDiacritics() ?? string.Empty;
        return Keywords.All(text.Contains);
    }
}
