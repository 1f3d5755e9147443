/*
 * A selectable item that pairs a localized display name with an issue export column.
 */
namespace ViewModels.IssueTracking.Modals
{
    public class IssuePropertyViewModel : LannoDor.Core.ViewModels.Browse.ItemViewModel
    {
        private string _name;
        public string Name
        {
            get => _name;
            set
            {
                // SetProperty raises a change notification so bound views refresh the name.
                SetProperty(ref _name, value);
            }
        }

        public LannoDor.Client.Entities.IssueTracking.IssueExportColumns Column { get; private set; }

        public IssuePropertyViewModel(string nameKey, LannoDor.Client.Entities.IssueTracking.IssueExportColumns column)
        {
            // nameKey is a resource key, not display text; Localize turns it into the name that is
            // shown and that ToString returns.
            Name = Localize(nameKey);
            Column = column;
        }

        public override string ToString() => Name;
    }
}
