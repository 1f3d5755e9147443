/*
 * Wraps a DateFilters value as a selectable item whose name comes from a localized text lookup.
 */
using System;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Client.Entities.Workflow.Filter;
using MvvmCross.Localization;

namespace LannoDor.Core.ViewModels.Workflows
{
    public class SelectableDateFilterViewModel : SelectableItemViewModel
    {
        public DateFilters Filter { get; }
        public string Name { get; }

        public SelectableDateFilterViewModel(DateFilters filter, bool selected, IMvxLanguageBinder languageBinder)
        {
            Filter = filter;

            Type type = filter.GetType();
            string? filterName = Enum.GetName(type, filter);
            // The key is "DateFilters_" plus the member name; for an undefined value GetName
            // returns null, so the key ends with the underscore.
            Name = languageBinder.GetText(type.Name + "_" + filterName);
            Selected = selected;
        }
    }
}
