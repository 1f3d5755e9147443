/*
 * Exposes one read-only flag telling whether an item can be edited.
 */
namespace LannoDor.Core.Interfaces;

public interface IReadOnlyItem
{
	bool IsReadOnly { get; }
}
