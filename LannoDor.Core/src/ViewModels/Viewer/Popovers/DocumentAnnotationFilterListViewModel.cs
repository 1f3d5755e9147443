/*
 * Filter entry that sums up a list of chosen values as a single Value string for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LannoDor.Core.ViewModels.Viewer.Popovers;

public class DocumentAnnotationFilterListViewModel : DocumentAnnotationFilterItemViewModel
{
    private string? _value;

    public Guid FilterId { get; set; }

    public string? Value
    {
        get => _value;
        private set => SetProperty(ref _value, value);
    }
    public string? AllFilterLabel { get; set; } = null;

    public string CountLabel { get; set; } = null!;

    /// <summary>
    /// Chooses the summary by count: none chosen, or as many as entitiesCount, shows
    /// AllFilterLabel; one shows that entity's detail text; otherwise, for example, 3 of 10 with
    /// CountLabel "authors" gives "3 authors". A null label or null detail becomes an empty string.
    /// </summary>
    public void SetValue<T>(IList<T> filterValues, int entitiesCount, Func<T, string> entityDetailProvider)
    {
        var filters = filterValues.ToArray();
        var count = filters.Count();

        if (count == 0 || count == entitiesCount)
        {
            Value = AllFilterLabel ?? "";
        }
        else if (count == 1)
        {
            Value = entityDetailProvider(filters[0]) ?? "";
        }
        else
        {
            Value = $"{count} {CountLabel}";
        }
    }
}
