/*
 * A search pattern that exposes its keywords and tests whether a given text matches.
 */
namespace LannoDor.Core.Interfaces;

public interface ISearchPattern
{
	string[] Keywords { get; }

	bool IsMatch(string searchText);
}
