/*
 * Selectable list item for a stamp, built from either a user stamp or a stamp by copying its id
 * and taking the given url. IsSelectMode raises change notification so bound views can update.
 */
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Client.Entities;

namespace LannoDor.Core.ViewModels.Viewer.Popovers
{
    public class SelectableStampViewModel : SelectableItemViewModel
    {
        private bool _isSelectMode;

        public Guid Id { get; set; }
        public string? Url { get; set; }

        public bool IsSelectMode
        {
            get => _isSelectMode;
            set => SetProperty(ref _isSelectMode, value);
        }

        public SelectableStampViewModel(UserStamp stamp, string url)
        {
            Id = stamp.Id;
            Url = url;
        }

        public SelectableStampViewModel(Stamp stamp, string url)
        {
            Id = stamp.Id;
            Url = url;
        }
    }
}
