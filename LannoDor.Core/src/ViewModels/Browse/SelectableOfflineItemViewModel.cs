/*
 * Base for rows in the offline list. A DownloadedItem record supplies progress and download state,
 * subclasses supply id, name and type, and SizeInKb holds a size that subclasses fill in.
 */
using System;
using LannoDor.Client.Entities;

namespace LannoDor.Core.ViewModels.Browse
{
    public abstract class SelectableOfflineItemViewModel : SelectableItemViewModel
    {
        private DownloadedItem _offlineItem;

        public abstract ItemType ItemType { get; }

        public abstract Guid GetId();
        public abstract string GetName();

        public DownloadedItem OfflineItem
        {
            get => _offlineItem;
            set
            {
                // The derived properties are raised on every assignment, even when SetProperty
                // reports no change. All of them read through OfflineItem, so it must be set
                // before they are read.
                SetProperty(ref _offlineItem, value);

                RaisePropertyChanged(() => Progress);
                RaisePropertyChanged(() => IsDownloaded);
                RaisePropertyChanged(() => IsProcessing);
                RaisePropertyChanged(() => IsDownloading);
                RaisePropertyChanged(() => HasFailed);
            }
        }

        public bool IsDownloaded => OfflineItem.AllDocumentsAreDownloaded;
        public bool IsProcessing => OfflineItem.RemainingDocumentsAreBeingProcessed;
        public bool IsDownloading => OfflineItem.SomeDocumentsAreBeingDownloaded;
        public bool HasFailed => OfflineItem.AllRemainingDocumentsFailed;

        public float Progress => OfflineItem.Progress;

        private long? _sizeInKb;
        /// <summary>
        /// Null means the size has not been computed yet.
        /// </summary>
        public long? SizeInKb
        {
            get => _sizeInKb;
            protected set => SetProperty(ref _sizeInKb, value);
        }
    }
}
