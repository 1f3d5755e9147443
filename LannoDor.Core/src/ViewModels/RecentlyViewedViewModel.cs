/*
 * Drives a side panel listing the recently viewed documents of one project. Initialize loads the
 * list for ProjectId. While the view is on screen, messenger subscriptions open the panel, or
 * close it when another side view opens. Selecting an entry first checks that the document still
 * exists for the current account. If it does, a document change is announced and
 * OpenDocumentCommand navigates to the viewer; if not, the miss is logged, the list is reloaded
 * and an alert is shown.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Models.Navigation;
using MvvmCross.Commands;
using LannoDor.Client;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Core.ViewModels.Viewer;
using LannoDor.Logging;
using System.Reactive.Disposables;
using LannoDor.Core.PlatformIntegrations;

namespace LannoDor.Core.ViewModels
{
    public class RecentlyViewedViewModel : BaseViewModel
    {
        private readonly IProjectBrowseService _projectBrowseService;
        private readonly IDocumentService _documentService;
        private readonly IAsyncAlert _asyncAlert;
        private ICommand _toggleRecentlyViewed;
        private ICommand _recentlyViewedSelected;

        /// <summary>
        /// Initialize reads this to load the list, so set it before initialization.
        /// </summary>
        public Guid ProjectId { get; set; }

        private bool _recentlyViewedVisible;

        public bool RecentlyViewedVisible
        {
            get => _recentlyViewedVisible;
            set => SetProperty(ref _recentlyViewedVisible, value);
        }

        private ObservableCollection<DocumentItemViewModel> _recentlyViewedDocuments = new ObservableCollection<DocumentItemViewModel>();
        public ObservableCollection<DocumentItemViewModel> RecentlyViewedDocuments
        {
            get => _recentlyViewedDocuments;
            set => SetProperty(ref _recentlyViewedDocuments, value);
        }
        
        /// <summary>
        /// Assigning a new subscription to a SerialDisposable disposes the previous one, so
        /// repeated ViewWillAppear calls leave only one live handler per message type.
        /// </summary>
        private SerialDisposable _openRecentMessageSubscription = new SerialDisposable();
        private SerialDisposable _closeMessageSubscription = new SerialDisposable();

        public ICommand ToggleRecentlyViewed
        {
            get
            {
                // Created lazily and cached, so bindings get the same command instance every time.
                return _toggleRecentlyViewed ?? (_toggleRecentlyViewed = new MvxCommand(() =>
                {
                    // Published before toggling. The close handler ignores messages sent by a
                    // RecentlyViewedViewModel, so this panel is not closed by its own message.
                    _messenger.Publish(new CloseSideViewsMessage(this));
                    RecentlyViewedVisible = !RecentlyViewedVisible;
                }));
            }
        }
        
        public ICommand RecentlyViewedSelected
        {
            get
            {
                return _recentlyViewedSelected ?? (_recentlyViewedSelected =
                    new MvxAsyncCommand<DocumentItemViewModel>(async item =>
                    {
                        // The panel is hidden before the lookup, whatever its outcome.
                        RecentlyViewedVisible = false;
                        
                        var documentId = item.Document.Id;

                        // A null result from the document service counts as a missing document.
                        var documentAvailable = await _documentService.GetDocument(documentId, AccountService.Account) != null;

                        if (documentAvailable)
                        {
                            _messenger.Publish(new DocumentChangedMessage(this));
                            // OpenDocumentCommand is public and settable, so a caller can replace
                            // the default ItemSelected navigation; a null command is skipped.
                            OpenDocumentCommand?.ExecuteIfPossible(item);
                        }
                        else
                        {
                            Logger.Log(LogLevel.Warn,
                                $"Trying to open document with ID {documentId} from recently viewed but it was not found in the database.");
                            // Reloads the list for the document's own project before the alert is
                            // shown.
                            await UpdateRecentlyViewed(item.Document.ProjectId);
                            await _asyncAlert.ShowSystem(this.Localize("document_not_found_title"),
                                this.Localize("document_not_found_message"), this.Localize("ok"));
                        }
                    }));
            }
        }

        public ICommand OpenDocumentCommand { get; set; }

        public RecentlyViewedViewModel(IProjectBrowseService projectBrowseService,
            IDocumentService documentService, IAsyncAlert asyncAlert)
        {
            _projectBrowseService = projectBrowseService;
            _documentService = documentService;
            _asyncAlert = asyncAlert;
            OpenDocumentCommand =
                new MvxCommand<DocumentItemViewModel>(ItemSelected);
        }

        public override async Task Initialize()
        {
            await base.Initialize();

            await UpdateRecentlyViewed(ProjectId);
        }

        public override void ViewWillAppear(bool isFirstTime)
        {
            base.ViewWillAppear(isFirstTime);
            
            _openRecentMessageSubscription.Disposable = _messenger.Subscribe<OpenRecentlyViewedMessage>(msg =>
            {
                RecentlyViewedVisible = true;
            });
            
            _closeMessageSubscription.Disposable = _messenger.Subscribe<CloseSideViewsMessage>(msg =>
            {
                // Any RecentlyViewedViewModel sender is ignored, not only this instance.
                if (!(msg.Sender is RecentlyViewedViewModel))
                {
                    RecentlyViewedVisible = false;
                }
            });
        }

        public override void ViewWillDisappear()
        {
            base.ViewWillDisappear();
            
            CleanupMessageSubscriptions();
        }

        private void CleanupMessageSubscriptions()
        {
            // Disposing the inner subscriptions stops message handling while the view is hidden;
            // ViewWillAppear assigns fresh ones.
            _openRecentMessageSubscription.Disposable?.Dispose();
            _closeMessageSubscription.Disposable?.Dispose();
        }

        public async Task UpdateRecentlyViewed(Guid projectId)
        {
            var recentlyViewed = await _projectBrowseService.GetRecentlyViewed(projectId);

            // The fetch is awaited first, then the collection is changed on the main thread, so
            // its change notifications are raised there. Clearing and refilling keeps the same
            // collection instance.
            await Dispatcher.ExecuteOnMainThreadAsync(() =>
            {
                RecentlyViewedDocuments.Clear();
            
                foreach (var item in recentlyViewed.Safe())
                {
                    RecentlyViewedDocuments.Add(item);
                }
            });
        }
        
        private void ItemSelected(DocumentItemViewModel item)
        {
            // Only the document id is passed to the viewer.
            this.ShowViewModel<DocumentViewerViewModel, DocumentViewerNavModel>(new DocumentViewerNavModel { DocumentId =  item.Document.Id });
        }
    }
}
