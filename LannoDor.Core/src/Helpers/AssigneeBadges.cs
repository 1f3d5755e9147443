using System.Collections.Generic;
using System.Linq;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Models;

namespace LannoDor.Core.Helpers;

/// <summary>UI-ready assignee badge: an acronym plus context flags for tinting.</summary>
public record AssigneeBadge(string Acronym, string Name, bool IsCurrentUser);

/// <summary>
/// Shapes assignees for a compact badge strip: each item becomes an acronym badge
/// (from UserDropdownItem.Acronym when present, otherwise derived from the name's leading
/// letters, e.g. "Jane Doe" -> "JD"), with the rest collapsed into a "+N" overflow.
/// </summary>
public static class AssigneeBadges
{
    /// <param name="limit">
    /// Maximum badges shown (including the "+N" overflow one). With a value &lt;= 0
    /// every assignee is shown and there is no overflow badge.
    /// </param>
    public static IReadOnlyList<AssigneeBadge> From(IEnumerable<IDropdownItem>? assignees, int limit)
    {
        // Null entries are dropped here, so the null branch of the single-item From is never
        // reached from this path.
        var all = assignees?.Where(i => i != null).ToList() ?? new List<IDropdownItem>();
        // Reserve one slot for the "+N" overflow badge whenever there are more assignees than fit.
        var visibleCount = limit > 0 && all.Count > limit ? limit - 1 : all.Count;
        var badges = all.Take(visibleCount).Select(From).ToList();

        if (all.Count > visibleCount)
        {
            var overflow = all.Count - visibleCount;
            // The overflow badge's Name holds every hidden name joined with ", ", and it is never
            // flagged as the current user, even if they are hidden.
            var names = string.Join(", ", all.Skip(visibleCount).Select(i => i.Name));
            badges.Add(new AssigneeBadge("+" + overflow, names, false));
        }

        return badges;
    }

    /// <summary>UI-ready badge for one item (acronym + full name; IsCurrentUser flags the current user for tinting).</summary>
    public static AssigneeBadge From(IDropdownItem item)
        => item == null
            ? null!
            : new AssigneeBadge(
                AcronymOf(item),
                item.Name,
                item is UserDropdownItem u && u.IsCurrentUser);

    /// <summary>The item's explicit acronym, otherwise the first letter of each of the first two words of its name.</summary>
    public static string AcronymOf(IDropdownItem item)
        => item is UserDropdownItem u && !string.IsNullOrWhiteSpace(u.Acronym)
            ? u.Acronym
            : string.Concat((item?.Name ?? string.Empty)
                .Split(' ', System.StringSplitOptions.RemoveEmptyEntries)
                .Take(2)
                .Select(part => char.ToUpperInvariant(part[0])));
}
