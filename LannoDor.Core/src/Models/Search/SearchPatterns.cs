using System.Collections;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;

namespace LannoDor.Core.Models.Search;

/// <summary>
/// The patterns of a search query: each comma-separated part is one pattern. A part whose words
/// are separated by "|" matches any of them (an OrPattern); otherwise all its space-separated
/// words must match (an AndPattern). Keywords are lower case without diacritics.
/// </summary>
public class SearchPatterns : IEnumerable<ISearchPattern>
{
    private readonly List<ISearchPattern> _patterns = new();

    public SearchPatterns(string searchQuery)
    {
        foreach (var part in (searchQuery ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part.Contains('|'))
            {
                var alternatives = part.Split('|').SelectMany(alternative => alternative.GetKeywordsFromQuery()).ToArray();
                if (alternatives.Length > 0)
                {
                    _patterns.Add(new OrPattern(alternatives));
                }
            }
            else
            {
                var keywords = part.GetKeywordsFromQuery().ToArray();
                if (keywords.Length > 0)
                {
                    _patterns.Add(new AndPattern(keywords));
                }
            }
        }
    }

    public IEnumerator<ISearchPattern> GetEnumerator() => _patterns.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
