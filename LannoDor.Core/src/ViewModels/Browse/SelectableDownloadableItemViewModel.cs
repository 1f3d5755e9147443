/*
 * Base for browse rows that can be downloaded. Subclasses supply id, name, type and parent folder.
 * This class tracks offline and download status, lazily loads a folder path, defines equality by
 * id and publishes an OpenMenuMessage from its menu command. IsDownloaded follows DownloadStatus,
 * and both status setters re-raise it.
 */
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace LannoDor.Core.ViewModels.Browse
{
    public abstract class SelectableDownloadableItemViewModel : SelectableItemViewModel
    {
        private readonly IMvxMessenger _messenger = Mvx.IoCProvider?.Resolve<IMvxMessenger>();

        public abstract string GetName();
        public abstract Guid GetId();
        public abstract ItemType ItemType { get; }
        public abstract Guid? GetParentFolderId();

        /// <summary>
        /// True when the item was listed as a result of a keyword search.
        /// </summary>
        public bool ContainsKeywordResults { get; set; }

        private bool _isOffline;
        public bool IsOffline
        {
            get => _isOffline;
            set
            {
                if (SetProperty(ref _isOffline, value))
                {
                    RaisePropertyChanged(nameof(IsDownloaded));
                }
            }
        }

        /// <summary>
        /// Starts at a value cast from -1 rather than the enum's zero value, so a first assignment
        /// of the zero value still counts as a change and notifies.
        /// </summary>
        private DownloadStatus _downloadStatus = (DownloadStatus)(-1);
        public DownloadStatus DownloadStatus
        {
            get => _downloadStatus;
            set
            {
                if (SetProperty(ref _downloadStatus, value))
                {
                    RaisePropertyChanged(nameof(IsDownloaded));
                }
            }
        }

        public bool IsDownloaded => DownloadStatus == DownloadStatus.Downloaded;

        public string VersionName => GetName();
        public string RevisionName { get; set; }

        private string _path;
        public string Path
        {
            get
            {
                // Each read starts a background load and returns the current value, which is null
                // until the load finishes. The Path setter then raises a change so bindings read
                // again.
                LoadPathIfRequired().FireAndForget();
                return _path;
            }
            set => SetProperty(ref _path, value);
        }

        private SemaphoreSlim _pathLock = new SemaphoreSlim(1, 1);
        public async Task<string> LoadPathIfRequired()
        {
            try
            {
                // The one-slot semaphore lets only one load run at a time. Later callers wait,
                // then find _path set and skip the lookup. If the lookup yields null, the next
                // read tries again.
                await _pathLock.WaitAsync();

                if (_path == null)
                {
                    var folderService = Mvx.IoCProvider.Resolve<IFolderService>();
                    var path = await folderService.GetFolderPath(GetParentFolderId());
                    Path = path;
                }
            }
            finally
            {
                _pathLock.Release();
            }

            return _path;
        }

        public override bool Equals(object obj)
        {
            // Two rows are equal when their ids match, whatever their subclass or other state, and
            // GetHashCode uses the same id so hashing agrees.
            if (!(obj is SelectableDownloadableItemViewModel other)) { return false; }
            return GetId() == other.GetId();
        }

        public override int GetHashCode()
        {
            return GetId().GetHashCode();
        }

        protected override void InitCommands()
        {
            base.InitCommands();

            OpenMenuCommand = CommandFactory.CreateCommand<object>(sender => _messenger.Publish(new OpenMenuMessage(this, sender)));
        }

        public ICommand OpenMenuCommand { get; private set; }
    }
}
