/*
 * Keeps a per-account list of up to seven custom colors, most recent first, stored as a
 * comma-separated hex string in an account setting. Reads and updates share one async lock, so the
 * load, modify and save steps in AddRecentColor never interleave with another call.
 */
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Models;
using LannoDor.Core.Threading;

namespace LannoDor.Core.Services;

public class RecentColorsService : IRecentColorsService
{
    public const int Capacity = 7;
    public const string SettingKey = "RecentCustomColors";

    private readonly IAccountService _accountService;
    private readonly AsyncLock _lock = new();

    public RecentColorsService(IAccountService accountService)
    {
        _accountService = accountService;
    }

    public bool IsPreset(Color? color)
    {
        return color != null && Color.Presets.Contains(color);
    }

    public async Task<IReadOnlyList<Color>> GetRecentColors()
    {
        using (await _lock.LockAsync())
        {
            return await Load();
        }
    }

    public async Task<IReadOnlyList<Color>> AddRecentColor(Color? color)
    {
        using (await _lock.LockAsync())
        {
            var recents = await Load();

            // Null colors, preset colors and calls with no signed-in account leave storage
            // untouched and return the current list.
            if (color == null || IsPreset(color) || _accountService.Account == null)
            {
                return recents;
            }

            // A copy holding only R, G and B goes first, equal entries are removed, and the list
            // is cut to Capacity. For example, adding C to [A..G] gives [C,A,B,D,E,F,G], while
            // adding a new H gives [H,A..F], dropping G.
            var updated = new Color[] { new(color.R, color.G, color.B) }
                .Concat(recents.Where(recent => !recent.Equals(color)))
                .Take(Capacity)
                .ToList();

            await _accountService.SetSetting(
                SettingKey,
                string.Join(",", updated.Select(recent => recent.ToHex())));

            return updated;
        }
    }

    private async Task<IReadOnlyList<Color>> Load()
    {
        if (_accountService.Account == null)
        {
            return Array.Empty<Color>();
        }

        var stored = await _accountService.GetSetting<string>(SettingKey, null);

        if (string.IsNullOrEmpty(stored))
        {
            return Array.Empty<Color>();
        }

        // Entries that fail hex parsing are silently skipped, and Take caps the result even if the
        // stored string holds more.
        return stored
            .Split(',')
            .Select(hex => ColorWheel.TryParseHex(hex, out var color) ? color : null)
            .Where(color => color != null)
            .Take(Capacity)
            .ToList()!;
    }
}
