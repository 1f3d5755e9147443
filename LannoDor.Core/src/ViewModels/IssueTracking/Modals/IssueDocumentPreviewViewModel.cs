/*
 * Shows a modal preview of one document page with the issue annotation that belongs to it. Prepare
 * stores the document and issue ids from the navigation parameters, and Start subscribes to
 * CloseAllModals so the modal closes with the others. StartAsync then loads the document. It uses
 * a thumbnail from the downloaded archive when the document is fully offline, and a thumbnail URL
 * otherwise. It then loads tiles in the background and adds the matching issue annotation. A
 * cancellation token kept in a SerialDisposable stops this work when the view disappears, and
 * OpenDocumentCommand closes all modals before asking for the full document to be loaded.
 */
using System;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Models.Navigation;
using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Browse;

namespace LannoDor.Core.ViewModels.IssueTracking.Modals
{
    public class IssueDocumentPreviewViewModel : BaseViewModel
	{
        private readonly ObservableList<AnnotationViewModel> _annotations = new ObservableList<AnnotationViewModel>();
        /// <summary>
        /// Holds the current load's CancellationDisposable. Assigning a new one disposes the old
        /// one, and disposing this cancels the token.
        /// </summary>
        private readonly SerialDisposable _loadDocumentDisposable = new SerialDisposable();

        private TileCollection _tiles;
		private bool _hasTiles;
		private string _imageUrl;
        private bool _isDocumentOffline;
        private bool _shouldDisplayOfflineMessage;
        private DocumentItemViewModel _documentItemViewModel;
        private System.Drawing.Size _documentSize;
        private Guid _documentId;
        private Guid _issueId;

        /// <summary>
        /// The size, the thumbnail and the tiles are all taken from page 1.
        /// </summary>
        private const int TargetPage = 1;
        private MvxSubscriptionToken _closeAllToken;

        /// <summary>
        /// 1 on WPF and 2 elsewhere. It scales DocumentSize, so a 600x800 page becomes 1200x1600
        /// off WPF.
        /// </summary>
        private readonly int _documentSizeRatio;
        private readonly DocumentService _documentService;
        private readonly DocumentDownloadService _documentDownloadService;
        private readonly ProjectService _projectService;
        private readonly IAnnotationService _annotationService;

        public TileCollection Tiles { get => _tiles; set => SetProperty(ref _tiles, value); }
		public bool HasTiles { get => _hasTiles; set => SetProperty(ref _hasTiles, value); }
		public string ImageUrl { get => _imageUrl; set => SetProperty(ref _imageUrl, value); }
        public bool IsDocumentOffline { get => _isDocumentOffline; set => SetProperty(ref _isDocumentOffline, value); }
        public bool ShouldDisplayOfflineMessage { get => _shouldDisplayOfflineMessage; set => SetProperty(ref _shouldDisplayOfflineMessage, value); }
        public DocumentItemViewModel DocumentItemViewModel
        {
            get => _documentItemViewModel;
            set
            {
                SetProperty(ref _documentItemViewModel, value);
                // Title comes from DocumentItemViewModel, so it is raised on every set, even when
                // SetProperty saw no change.
                RaisePropertyChanged(() => Title);

                if (value?.Document != null)
                {
                    Size size = value.Document.GetDocumentSizeForPage(TargetPage);
                    // Each side is cast to int before it is multiplied, so a width of 612.7
                    // becomes 612 and then 1224 at ratio 2.
                    DocumentSize = new System.Drawing.Size((int)size.Width * _documentSizeRatio, (int)size.Height * _documentSizeRatio);
                }
            }
        }

        public System.Drawing.Size DocumentSize { get => _documentSize; set => SetProperty(ref _documentSize, value); }
        public string Title => DocumentItemViewModel?.SheetNameAndRevision;
        public ObservableList<AnnotationViewModel> Annotations => _annotations;

        public ICommand OpenDocumentCommand { get; private set; }
        public ICommand HideOfflineMessageCommand { get; private set; }

        public IssueDocumentPreviewViewModel(DocumentService documentService, DocumentDownloadService documentDownloadService, ProjectService projectService, IAnnotationService annotationService, IDeviceInfo deviceInfo)
		{
            _documentService = documentService;
            _documentDownloadService = documentDownloadService;
            _projectService = projectService;
            _annotationService = annotationService;
            _documentSizeRatio = deviceInfo.IsWPF() ? 1 : 2;
        }

        public override void Prepare(LegacyNavigationModel parameter)
        {
            // LoadDocument reads these ids, so Prepare has to run before StartAsync.
            _documentId = parameter.Get<Guid>("documentId", id => id.SafeToGuid());
            _issueId = parameter.Get<Guid>("issueId", id => id.SafeToGuid());
        }

        protected override void InitCommands()
        {
            base.InitCommands();

            OpenDocumentCommand = CommandFactory.CreateAsyncCommand(OpenDocument);
            HideOfflineMessageCommand = CommandFactory.CreateCommand(() => ShouldDisplayOfflineMessage = false);
        }

        public override void Start()
        {
            base.Start();
            // The token is kept so the Disposable added to Subscriptions can unsubscribe when
            // Subscriptions is disposed.
            _closeAllToken = _messenger.Subscribe<CloseAllModals>(_ => Close());
            Disposable.Create(() => _messenger.Unsubscribe<CloseAllModals>(_closeAllToken)).DisposeWith(Subscriptions);
        }

        public override async Task StartAsync()
        {
            await base.StartAsync();
            await LoadDocument();
        }

        public override void ViewWillDisappear()
        {
            // Cancels any load still running. Once disposed, a SerialDisposable also disposes any
            // later assignment at once.
            _loadDocumentDisposable.Dispose();
            base.ViewWillDisappear();
        }

        private async Task LoadDocument()
        {
            // Each load gets a fresh token, which replaces and cancels the token of an earlier
            // load.
            var cancelDisposable = new CancellationDisposable();
            _loadDocumentDisposable.Disposable = cancelDisposable;
            var token = cancelDisposable.Token;

            Document document = await _documentService.GetDocument(_documentId);
            HasTiles = document.TilesSize > 0;
            var storageInfo = await _projectService.GetStorageInfo(document.ProjectId);
            var documentItemViewModel = DocumentItemViewModel.Create(document, storageInfo);
            var downloadedItem = await _documentDownloadService.GetDownloadItem(document.Id);
            // Treated as offline only when a download item exists and every document in it is
            // downloaded.
            IsDocumentOffline = downloadedItem != null && downloadedItem.AllDocumentsAreDownloaded;

            if(IsDocumentOffline)
            {
                ShouldDisplayOfflineMessage = false;
                // For page 1 this formats to "page_001_thumbnail.png".
                string fileName = $"page_{TargetPage:000}_thumbnail.png";
                ImageUrl = _documentDownloadService.GetFilePathFromArchive(documentItemViewModel.Document.Id, fileName);
            }
            else
            {
                // The offline message appears only when the document is not downloaded and there
                // is no connection.
                ShouldDisplayOfflineMessage = !IsConnected;
                ImageUrl = documentItemViewModel.GetThumbnailUrl(TargetPage, 3);
            }

            // If the view disappeared during the awaits above, this throws, and the view model,
            // tiles and issue are never set.
            token.ThrowIfCancellationRequested();
            DocumentItemViewModel = documentItemViewModel;

            // Not awaited, so tiles and the issue lookup run at the same time.
            LoadTiles(documentItemViewModel, token).FireAndForget();
            await LoadIssue(document, _issueId);
        }

        private async Task LoadTiles(DocumentItemViewModel documentItemViewModel, CancellationToken token)
        {
            await Task.Run(async () =>
            {
                token.ThrowIfCancellationRequested();
                TileCollection tiles = await TileHelpers.GetTiles(documentItemViewModel, _projectService, TargetPage);
                // Checking again after the fetch drops tiles that arrive after cancellation.
                token.ThrowIfCancellationRequested();
                Tiles = tiles;
            });
        }

        private async Task LoadIssue(Document document, Guid issueId)
        {
            // Searches within this document first, then by issue id alone.
            AnnotationViewModel issue = await _annotationService.FindIssueAnnotation(document, issueId) 
                                        ?? await _annotationService.FindIssueAnnotation(issueId);
            if (issue != null)
            {
                Annotations.Add(issue);
            }
        }

        private async Task OpenDocument()
        {
            // The modals are closed before the load message is published.
            await CloseAllModal();
            _messenger.Publish(new LoadDocumentMessage(this, _documentId));
        }
    }
}
