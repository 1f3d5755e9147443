/*
 * Holds the issue-tracking state for one loaded project: the observable issue list and its lookup
 * lists, three boolean filters and a single-issue filter, and the current issue. The constructor
 * ties account changes to opening that account's user database and syncing queued actions. It also
 * subscribes to messenger events so that issues added, updated, deleted, commented on or given a
 * changed category or type elsewhere are patched into the loaded list. SetLoadedProject is the
 * entry point: an empty id clears the state, and a new id fetches the project and then calls
 * LoadIssues. Each change to Issues republishes the list while a project is loaded.
 */
using MvvmCross.Base;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Client.Entities.IssueTracking.Requests;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.IssueTracking;
using LannoDor.Database;
using LannoDor.Database.Entities;
using LannoDor.Settings;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using LannoDor.Core.PlatformIntegrations;
using System.Reactive;
using System.Reactive.Disposables;

namespace LannoDor.Core.Services
{
    public partial class IssueTrackingService : MvxNotifyPropertyChanged, IIssueTrackingService
    {
        /// <summary>
        /// Assigning a new inner disposable to a SerialDisposable disposes the previous one, so at
        /// most one pending description update stays alive.
        /// </summary>
        private SerialDisposable _updateDescriptionDisposable = new SerialDisposable();

        /// <summary>
        /// BehaviorSubjects start at false and replay their latest value to each new subscriber, so
        /// a late subscriber still sees the current filter state.
        /// </summary>
        private readonly ISubject<bool> _showAssignedToMeOnlySubject = new BehaviorSubject<bool>(false);
        private readonly ISubject<bool> _showCreatedByMeOnlySubject = new BehaviorSubject<bool>(false);
        private readonly ISubject<bool> _showFlaggedOnlySubject = new BehaviorSubject<bool>(false);
        /// <summary>
        /// Null means no single-issue filter is active.
        /// </summary>
        private readonly ISubject<Guid?> _filterBySingleIssueId = new BehaviorSubject<Guid?>(null);

        /// <summary>
        /// Disposed when SetLoadedProject is given an empty id, which ends any issue load still
        /// tied to the previous project.
        /// </summary>
        private readonly SerialDisposable _loadIssuesDisposable = new SerialDisposable();
        /// <summary>
        /// Created with a count of 1 and a maximum of 1, so only one holder at a time can enter.
        /// </summary>
        private SemaphoreSlim _queryIssuesLock = new SemaphoreSlim(1, 1);
        private SemaphoreSlim _loadClosedIssuesLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// CancellationToken.None can never be cancelled, so this default stands for a load with no
        /// cancellation.
        /// </summary>
        private CancellationToken _activeLoadIssuesToken = CancellationToken.None;

        /// <summary>
        /// A ConcurrentDictionary, so entries can be read and written from several threads without
        /// taking _lock.
        /// </summary>
        private readonly IDictionary<Guid, AccountActions> _issueActions = new ConcurrentDictionary<Guid, AccountActions>();
        private readonly object _lock = new object();
        private readonly ISubject<bool> _syncNotifier = new BehaviorSubject<bool>(false);

        public IssueTrackingService(IDatabaseService db, IIssueTrackingServiceClient serviceClient, IAccountService accountService, IMvxMainThreadAsyncDispatcher dispatcher, IProjectService projectService, IAsyncAlert asyncAlert, IMvxLanguageBinder localize, IDocumentService documentService, IMvxMessenger messenger, IAnnotationService annotationService, IDocumentServiceClient documentServiceClient, IGenericClient genericClient, IConnectivityService connectivityService, IFeatureService featureService, LannoDor.Logging.ILoggerFactory loggerFactory)
        {
            _db = db;
            _serviceClient = serviceClient;
            _accountService = accountService;
            _dispatcher = dispatcher;
            _projectService = projectService;
            _asyncAlert = asyncAlert;
            _localize = localize;
            _documentService = documentService;
            _messenger = messenger;
            _annotationService = annotationService;
            _documentServiceClient = documentServiceClient;
            _genericClient = genericClient;
            _connectivityService = connectivityService;
            _featureService = featureService;
            _logger = loggerFactory.GetLogger<IssueTrackingService>();

            // The handler is attached before anything is added, so every later change to Issues is
            // published.
            Issues = new ObservableList<IssueItemViewModel>();
            Issues.CollectionChanged += Issues_CollectionChanged;
            IssueCategories = new ObservableList<IssueCategory>();
            IssueTypes = new ObservableList<IssueType>();
            IssueLocations = new ObservableList<IssueLocation>();
            IssuePriorities = new ObservableList<IssuePriority>();
            IssueCustomValues = new ObservableList<IssueCustomValue>();
            IssueCustomFields = new ObservableList<IssueCustomField>();

            // Each account change, after Trim, opens that account's user database and initializes
            // its queue. Concat runs them one after another in order, so the last account's
            // database is the one left in _userDb when accounts change quickly.
            _accountService.GetAndObserveAccountChanged()
                .Trim()
                .Select(account => Observable.FromAsync(async () =>
                {
                    // Set before SyncBackgroundActions runs, so that call already works against
                    // the new account's database.
                    _userDb = await _db.GetUserDatabase(account, true);
                    await SyncBackgroundActions(account);
                    return Unit.Default;
                }))
                .Concat()
                .LogException()
                .Subscribe();

            // The tokens are kept in fields because MvvmCross messenger subscriptions are held
            // weakly by default and end once their token is collected.
            _issueAddedMesssageToken = _messenger.SubscribeOnMainThread<IssueAddedMessage>(message => AddIssue(message.Issue));
            // UpdateLoadedIssue is async and is not awaited here, so a failure in it does not
            // reach the messenger.
            _issueUpdatedMesssageToken = _messenger.SubscribeOnMainThread<IssueUpdatedMessage>(message => UpdateLoadedIssue(message.Issue).FireAndForget());
            _issueDeletedMesssageToken = _messenger.SubscribeOnMainThread<IssueDeletedMessage>(message => DeleteIssueIfNeeded(message.Issue));
            _issueCommentAddedMesssageToken = _messenger.SubscribeOnMainThread<IssueCommentAddedMessage>(message => AddCommentToIssueIfNeeded(message.IssueId, message.Comment));
            _issueCategoryUpdatedMessageToken = _messenger.SubscribeOnMainThread<IssueCategoryUpdatedMessage>(message => UpdateIssuesModelWithCategory(message.Category));
            _issueTypeUpdatedMessageToken = _messenger.SubscribeOnMainThread<IssueListUpdatedMessage>(message => UpdateIssuesModelWithType(message.IssueType));
        }

        public IObservable<Guid?> GetAndObserveFilterBySingleIssueId() => _filterBySingleIssueId;

        public void SetShowFlaggedOnly(bool showFlagged)
        {
            _showFlaggedOnlySubject.OnNext(showFlagged);
        }

        public void SetShowAssignedToMeOnly(bool showAssignedToMeOnly)
        {
            _showAssignedToMeOnlySubject.OnNext(showAssignedToMeOnly);
        }

        public void SetShowCreatedByMeOnly(bool showCreatedByMeOnly)
        {
            _showCreatedByMeOnlySubject.OnNext(showCreatedByMeOnly);
        }

        /// <summary>
        /// A non-null id first makes the three persistent filter subjects emit false and then emits
        /// the id; null only clears the single-issue filter and leaves the others as they are.
        /// </summary>
        public void FilterBySingleIssueId(Guid? issueId)
        {
            if (issueId is not null)
            {
                ClearPersistentFilters();
            }
            _filterBySingleIssueId.OnNext(issueId);
        }

        public void ClearPersistentFilters()
        {
            SetShowAssignedToMeOnly(false);
            SetShowCreatedByMeOnly(false);
            SetShowFlaggedOnly(false);
        }

        /// <summary>
        /// Sends a snapshot array rather than the live list, so receivers are not affected by later
        /// changes to the collection.
        /// </summary>
        private void Issues_CollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            if (_loadedProject != null)
            {
                _messenger.Publish(new IssuesUpdatedMessage(this, _loadedProject.Id, Issues.ToArray()));
            }
        }

        /// <summary>
        /// Guid.Empty when no project is loaded; SetLoadedProject compares against this value to
        /// skip reloading the same project.
        /// </summary>
        public Guid CurrentProjectId => _loadedProject?.Id ?? Guid.Empty;
        public string CurrentProjectName => _loadedProject.Name;
        public bool CanManageIssueCategories => _loadedProject?.ProjectRole.CanManageIssueCategories() ?? false;
        public bool CanManageIssueLists => _loadedProject?.ProjectRole.CanManageIssueLists() ?? false;
        public bool CanManageLocation => _loadedProject?.ProjectRole.CanManageIssueLocations() ?? false;
        public bool CanManageCustomValue => _loadedProject?.ProjectRole.CanManageIssueCustomValues() ?? false;
        public bool CanCreateAnIssue => _loadedProject?.ProjectRole.CanCreateAnIssue() ?? false;
        public bool CanEditOtherIssues => _loadedProject?.ProjectRole.CanEditOtherIssues() ?? false;
        public bool ForceAdditionalInfoOnCompletion => _loadedProject?.ForceAdditionalInformationsOnIssueCompletion ?? false;
        public bool ClosedIssuesLoaded { get; private set; }
        public ObservableList<IssueItemViewModel> Issues { get; }
        public ObservableList<IssueCategory> IssueCategories { get; }

        /// <summary>
        /// Rebuilt on every read rather than cached.
        /// </summary>
        public List<UserStatus> IssueAssigneesWithStatus => GetIssueAssigneesWithStatus();

        public ObservableList<IssueType> IssueTypes { get; }
        public ObservableList<IssueLocation> IssueLocations { get; }
        public ObservableList<IssuePriority> IssuePriorities { get; }
        public ObservableList<IssueCustomValue> IssueCustomValues { get; }
        public ObservableList<IssueCustomField> IssueCustomFields { get; }

        /// <summary>
        /// Sets CurrentIssue to the same model object the list item holds, or to null when the id
        /// is not in Issues.
        /// </summary>
        public void SelectIssueItem(Guid issueId) =>
            CurrentIssue = Issues.FirstOrDefault(i => i.IssueDetails.Id == issueId)?.IssueDetails;

        public IssueModel CurrentIssue
        {
            get => _currentIssue;
            set => SetProperty(ref _currentIssue, value);
        }

        /// <summary>
        /// Null when no priority is flagged as default.
        /// </summary>
        public IssuePriority DefaultIssuePriority => IssuePriorities.FirstOrDefault(ip => ip.IsDefault);

        /// <summary>
        /// A document id takes precedence and ignores folderId; otherwise the export uses the given
        /// project, or the loaded project when projectId is null.
        /// </summary>
        public async Task<IssueExport> Export(Guid? folderId, Guid? documentId, IssueExportRequest request, Guid? projectId = null)
            => documentId != null
                ? (await _documentServiceClient.ExportIssues(documentId.Value, request)).Payload
                : (await _serviceClient.ExportIssues(projectId ?? CurrentProjectId, folderId, request)).Payload;

        private void AddIssue(IssueModel issue)
        {
            // Inserted at the position given by DueDate, so the list keeps its order without being
            // re-sorted.
            Issues.InsertSorted(new IssueItemViewModel(issue), i => i.IssueDetails.DueDate, true);
        }

        private async Task UpdateLoadedIssue(Issue issue)
        {
            // Messages about issues in other projects are ignored.
            if (CurrentProjectId != issue.ProjectId) return;

            var category = IssueCategories.FirstOrDefault(c => c.Id == issue.CategoryId);

            // When the issue's category is not among the loaded categories, the whole update is
            // skipped and the loaded model stays unchanged.
            if (category is null)
            {
                return;
            }

            var list = IssueTypes.FirstOrDefault(l => l.Id == issue.TypeId);
            var location = IssueLocations.FirstOrDefault(l => l.Id == issue.LocationId);
            // With OnlyOnRanToCompletion, a failed or cancelled GetUsers call cancels the
            // continuation, so this await throws a TaskCanceledException instead of returning.
            var users = (await _projectService.GetUsers(issue.ProjectId, false, true)
                .ContinueWith(task => task.Result.ToImmutableArray(), TaskContinuationOptions.OnlyOnRanToCompletion));

            var issueInList = Issues.FirstOrDefault(i => i.IssueDetails.Id == issue.Id);
            var issuePriority = IssuePriorities.FirstOrDefault(ip => ip.Id == issue.PriorityId);
            // Falls back to CurrentIssue when the issue is not in the list but is the one
            // currently open.
            var issueToUpdate = issueInList?.IssueDetails ?? (CurrentIssue?.Id == issue.Id ? CurrentIssue : null);
            if (issueToUpdate != null)
            {
                issueToUpdate.UpdateModel(issue, users, category, list, issuePriority, location, IssueCustomFields);
                _annotationService.UpdateAnnotationIfNeeded(issueToUpdate);
            }
        }

        /// <summary>
        /// CurrentIssue is cleared first, so views stop showing the deleted issue even when it is
        /// not in the list.
        /// </summary>
        private void DeleteIssueIfNeeded(Issue issue)
        {
            if (CurrentIssue?.Id == issue.Id)
            {
                CurrentIssue = null;
            }

            var issueItem = Issues.FirstOrDefault(i => i.IssueDetails.Id == issue.Id);
            if (issueItem != null)
            {
                Issues.Remove(issueItem);
            }
        }

        private void AddCommentToIssueIfNeeded(Guid issueId, IssueComment comment)
        {
            var issueItem = Issues.FirstOrDefault(i => i.IssueDetails.Id == issueId);
            // Comments are inserted by Date, and RaiseCalculatedPropertyChanged then refreshes the
            // properties derived from them.
            issueItem?.IssueDetails.Comments.InsertSorted(comment, x => x.Date);
            issueItem?.IssueDetails?.RaiseCalculatedPropertyChanged();

            // Runs only when the issue is not in the list. CurrentIssue set through
            // SelectIssueItem is the same object as the list item, so inserting here as well would
            // add the comment twice.
            if (issueItem == null && CurrentIssue?.Id == issueId)
            {
                CurrentIssue.Comments.InsertSorted(comment, x => x.Date);
                CurrentIssue.RaiseCalculatedPropertyChanged();
            }
        }

        /// <summary>
        /// Swaps in the new category object on each matching issue. CurrentIssue is checked
        /// separately because it may not be in the list; when it is the same object, assigning it
        /// again is harmless.
        /// </summary>
        private void UpdateIssuesModelWithCategory(IssueCategory categoryUpdated)
        {
            foreach (var issue in Issues.Where(x => x.IssueDetails.Category?.Id == categoryUpdated.Id))
            {
                issue.IssueDetails.Category = categoryUpdated;
            }

            if (CurrentIssue?.Category?.Id == categoryUpdated.Id)
            {
                CurrentIssue.Category = categoryUpdated;
            }
        }

        private void UpdateIssuesModelWithType(IssueType issueTypeUpdated)
        {
            foreach (var issue in Issues.Where(x => x.IssueDetails.IssueType?.Id == issueTypeUpdated.Id))
            {
                issue.IssueDetails.IssueType = issueTypeUpdated;
            }

            if (CurrentIssue?.IssueType?.Id == issueTypeUpdated.Id)
            {
                CurrentIssue.IssueType = issueTypeUpdated;
            }
        }

        /// <summary>
        /// Guid.Empty unloads the project; the id already loaded is a no-op; any other id loads
        /// that project.
        /// </summary>
        public async Task SetLoadedProject(Guid projectId)
        {
            if (projectId == Guid.Empty)
            {
                _loadIssuesDisposable.Disposable?.Dispose();
                _loadedProject = null;
                _lastIssueTypeId = null;
                _lastIssueLocationId = null;

                // The collections are cleared through the main-thread dispatcher, and the call is
                // awaited so they are empty before the method returns.
                await _dispatcher.ExecuteOnMainThreadAsync(() =>
                {
                    Issues.Clear();
                    IssueTypes.Clear();
                    IssueLocations.Clear();
                    IssueCustomFields.Clear();
                    IssueCustomValues.Clear();
                    IssueCategories.Clear();
                }).ConfigureAwait(false);
                return;
            }

            // Reloading the same project needs RefreshIssues; calling this again does nothing.
            if (projectId == CurrentProjectId)
            {
                return;
            }

            // _loadedProject is assigned before LoadIssues, so CurrentProjectId and the permission
            // properties already reflect the new project while issues load. Both the load and the
            // outer task are wrapped with Safe.
            await Task.Run(async () =>
            {
                var project = await _projectService.GetSimpleProject(projectId);
                _loadedProject = project;
                await LoadIssues(projectId).Safe()
                    .ConfigureAwait(false);
            }).Safe();
        }

        /// <summary>
        /// A null array refreshes unconditionally; otherwise the loaded project must be listed. For
        /// example, passing an array that holds only other project ids skips the reload.
        /// </summary>
        public async Task RefreshIssues(Guid[] projectsAffected = null)
        {
            if (_loadedProject == null) return;
            if (projectsAffected == null || projectsAffected.Contains(_loadedProject.Id))
            {
                await LoadIssues(_loadedProject.Id);
            }
        }

        public User GetUnassignedUser()
        {
            // A placeholder user carrying the unassigned id constant and a localized name, created
            // fresh on each call.
            return new User { UserId = Constants.IssueTracking.UnassignedUserId, FirstName = _localize.GetText("issues_unassigned") };
        }

        /// <summary>
        /// ToList takes a snapshot before the search. An issue matches when its document's initial
        /// revision id or its document id equals the argument.
        /// </summary>
        public bool DocumentHasIssues(Guid documentRevisionOfOrDocumentId) =>
            Issues.ToList().Any(d => d.IssueDetails.Document?.InitialRevisionId == documentRevisionOfOrDocumentId || d.IssueDetails.Document?.Id == documentRevisionOfOrDocumentId);
    }
}
