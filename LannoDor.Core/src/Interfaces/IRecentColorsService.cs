/*
 * Tracks recently used annotation colors. Adding a color returns the updated list, and IsPreset
 * checks a color synchronously.
 */
using LannoDor.Client.Entities.Annotations;

namespace LannoDor.Core.Interfaces;

public interface IRecentColorsService
{
	Task<IReadOnlyList<Color>> GetRecentColors();

	Task<IReadOnlyList<Color>> AddRecentColor(Color color);

	bool IsPreset(Color color);
}
