/*
 * Immutable row for the drafts list. It holds the draft plus its display name and an already
 * formatted save date, and derives from SelectableItemViewModel.
 */
using LannoDor.Client.Entities.CustomForms;
using LannoDor.Core.ViewModels.Browse;

namespace LannoDor.Core.ViewModels.Preferences
{
    public class CustomFormDraftItemViewModel : SelectableItemViewModel
    {
        public CustomFormDraftItemViewModel(CustomFormDraft draft, string name, string savedDate)
        {
            Draft = draft;
            Name = name;
            SavedDate = savedDate;
        }

        public CustomFormDraft Draft { get; }

        public string Name { get; }

        public string SavedDate { get; }
    }
}
