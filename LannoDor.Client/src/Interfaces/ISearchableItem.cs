/*
 * Exposes an array of strings that implementers offer for text search.
 */
namespace LannoDor.Client.Interfaces
{
    public interface ISearchableItem
    {
        string[] SearchableText { get; }
    }
}
