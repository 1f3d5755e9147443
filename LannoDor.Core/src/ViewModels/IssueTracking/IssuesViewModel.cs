/*
 * Builds and maintains the filtered list of issue rows shown for one document, one folder or the
 * whole project, and drives multi-selection, sorting and export of those rows. Items is never
 * edited in place: RefreshItems replaces it with a new list that GetObservableList computes by
 * chaining the filter service's current sets onto the shared issue collection of
 * IssueTrackingService. A rebuild follows a changed search query, a changed list source, a
 * throttled change to the shared collection, or a throttled user-status change on a shown row.
 * Prepare sets the document, folder and list source that the filters read, and Initialize loads
 * the saved grouping and sorting and builds the first list. Selection lives on each row view
 * model, and export requests are assembled from the same filter state plus the ids of the selected
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Diacritics.Extensions;
using Models.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Client.Entities.IssueTracking.Requests;
using LannoDor.Core.DownloadCacheEx;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.Messages.Issues;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.IssueTracking.Modals;
using LannoDor.Settings;
using MvvmCross;

namespace LannoDor.Core.ViewModels.IssueTracking
{
    public class IssuesViewModel : BaseIssueTrackingViewModel
    {
        /// <summary>
        /// Totals of every value the status, general and recent-changes filters can take.
        /// GetObservableList treats a filter set whose size equals its total as "everything chosen"
        /// and skips that filter. For example, with all statuses ticked the status filter is not
        /// applied at all.
        /// </summary>
        private static readonly int _issueStatusEnumCount = IssueTrackingService.AllStatuses.Count();
        private static readonly int _issueGeneralEnumCount = IssueTrackingService.GeneralFilters.Count();
        private static readonly int _issueRecentChangesEnumCount = IssueTrackingService.RecentChangesFilters.Count();

        private bool _isEntryPoint;
        private ObservableList<IssueItemViewModel> _items;
        private IssueSorting _issueSorting;
        private bool _groupByStatus;
        private string _searchQuery;
        private int _activeFiltersCount;
        private bool _multiSelectionActivated;
        private ContextInfo _currentContextInfo;
        private bool _selectAllToggleValue;
        /// <summary>
        /// Set only in Prepare; a value here means the list was opened for a document and makes
        /// IsInDocumentViewer true.
        /// </summary>
        private Guid? _documentId;
        /// <summary>
        /// When present, the document filter matches on this id instead of _documentId, so every
        /// revision of the same document is included.
        /// </summary>
        private Guid? _documentRevisionOf;
        private string _documentName;
        private Guid? _folderId;
        private string _folderName;
        /// <summary>
        /// Kept in step with the service's single-issue filter by the constructor. Changing it does
        /// not rebuild the list by itself; the next RefreshItems uses the new value.
        /// </summary>
        private Guid? _issueId;
        /// <summary>
        /// Scope of the list. Prepare picks it from which ids it received, and SelectListSource can
        /// change it later.
        /// </summary>
        private BrowseListSource _listSource;
        private readonly IMvxPluralLanguageBinder _localize;
        private readonly IProjectService _projectService;
        private readonly IIssuesFilterService _issuesFilterService;
        private readonly ILannoDorFileDownloadCache _downloadCache;
        private readonly IFileManager _fileManager;
        private MvxSubscriptionToken _closeAllToken;

        /// <summary>
        /// Assigning a new Disposable to a SerialDisposable disposes the one it held, so each
        /// rebuild swaps the row subscriptions instead of piling them up. Assigning null, as
        /// DisableMultiSelection does, just drops the current one.
        /// </summary>
        private readonly SerialDisposable _itemsSelectedChangeSubcription = new SerialDisposable();
        private readonly SerialDisposable _itemsChangeSubcription = new SerialDisposable();

        public bool IsEntryPoint
        {
            get => _isEntryPoint;
            set => SetProperty(ref _isEntryPoint, value);
        }

        public ObservableList<IssueItemViewModel> Items
        {
            get => _items;
            set => SetProperty(ref _items, value);
        }

        public IssueSorting IssueSorting
        {
            get => _issueSorting;
            set => SetProperty(ref _issueSorting, value);
        }

        public bool GroupByStatus
        {
            get => _groupByStatus;
            set => SetProperty(ref _groupByStatus, value);
        }

        public string SearchQuery
        {
            get => _searchQuery;
            set
            {
                // SetProperty returns false when the value is unchanged, so the list is rebuilt
                // once for each distinct query, synchronously and without throttling.
                if (SetProperty(ref _searchQuery, value))
                {
                    RefreshItems();
                }
            }
        }

        public int ActiveFiltersCount
        {
            get => _activeFiltersCount;
            set => SetProperty(ref _activeFiltersCount, value);
        }

        public bool MultiSelectionActivated
        {
            get => _multiSelectionActivated;
            set
            {
                // Several derived flags and the source-filter command depend on this value, so
                // their notifications are raised here; the derived properties have no setters of
                // their own.
                if (SetProperty(ref _multiSelectionActivated, value))
                {
                    RaisePropertyChanged(nameof(CanCreateAnIssue));
                    RaisePropertyChanged(nameof(ShowDocumentLink));
                    RaisePropertyChanged(nameof(ShowDocumentLinkText));
                    RaisePropertyChanged(nameof(CanExecuteToggleIssueSourceFilter));
                    ToggleIssueSourceFilter.RaiseCanExecuteChanged();
                }
            }
        }

        public ContextInfo CurrentContextInfo
        {
            get => _currentContextInfo;
            set
            {
                // AnyItemsSelected raises no notification of its own. Setting a new ContextInfo is
                // therefore the point where the label and the assign and export commands re-check
                // their state. UpdateContextInfo sets it on every throttled selection change while
                // multi-select is on.
                if (SetProperty(ref _currentContextInfo, value))
                {
                    RaisePropertyChanged(nameof(LabelForSelectUnselectToggle));
                    AssignToIssuesCommand.RaiseCanExecuteChanged();
                    ExportCsvCommand.RaiseCanExecuteChanged();
                    ExportWordCommand.RaiseCanExecuteChanged();
                    ShowExportPdfPopoverCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public bool SelectAllToggleValue
        {
            get => _selectAllToggleValue;
            set
            {
                // Prevent infinite loop when refreshing SelectAllToggleValue in the view
                if (!SetProperty(ref _selectAllToggleValue, value))
                {
                    // SetProperty raises nothing when the value is unchanged, so the notification
                    // is raised explicitly. The view then re-reads the value the model holds, even
                    // if the view had flipped its own toggle.
                    RaisePropertyChanged(nameof(SelectAllToggleValue));
                }
            }
        }

        public string LabelForSelectUnselectToggle => AnyItemsSelected ? Localize("multiselection_unselect_all") : Localize("multiselection_select_all");

        /// <summary>
        /// A null Items gives false rather than throwing.
        /// </summary>
        public bool AnyItemsSelected => Items?.Any(i => i.Selected) == true;

        public bool CanEditOtherIssueAssignees => IssueTrackingService.CanEditOtherIssues;

        public string IssuesTitle
        {
            get
            {
                var issuesTitle = string.Empty;
                // The scope decides the prefix, and the row count is always appended. For example,
                // a folder list with 12 rows gives the folder title followed by " (12)". With a
                // null Items the suffix is " ()".
                switch (_listSource)
                {
                    case BrowseListSource.Document:
                        issuesTitle = string.Format(
                            Localize("issues_document_title"),
                            _documentName);
                        break;
                    case BrowseListSource.Folder:
                        issuesTitle = string.Format(
                            Localize("issues_folder_title"),
                            _folderName);
                        break;
                    case BrowseListSource.Project:
                        issuesTitle = Localize("issues_project_title");
                        break;
                }

                issuesTitle += $" ({Items?.Count})";
                return issuesTitle;
            }
        }

        public bool IsInDocumentViewer => _documentId != null;

        /// <summary>
        /// The null-conditional comparison with true makes this false when the service is null, as
        /// well as outside project scope or during multi-select.
        /// </summary>
        public bool CanCreateAnIssue => IsProjectListSource && !MultiSelectionActivated && IssueTrackingService?.CanCreateAnIssue == true;

        /// <summary>
        /// This reads the ids set in Prepare, not the current list source. The source popover stays
        /// available after the user switches to project scope, so they can switch back.
        /// </summary>
        public bool CanExecuteToggleIssueSourceFilter => (IsInDocumentViewer || IsNotInRootFolder) && !MultiSelectionActivated;

        public bool ShowDocumentLink => ShowDocumentLinkTitle && !MultiSelectionActivated;

        public bool ShowDocumentLinkText => ShowDocumentLinkTitle && MultiSelectionActivated;

        /// <summary>
        /// Document and folder texts are mutually exclusive with multi-select: the link shows in
        /// normal mode and the plain text shows during multi-select, and both only in folder or
        /// project scope.
        /// </summary>
        public bool ShowDocumentLinkTitle => IsFolderListSource || IsProjectListSource;

        public ICommand CreateIssueCommand { get; private set; }

        public ICommand AssignToIssuesCommand { get; private set; }

        public ICommand ExportCsvCommand { get; private set; }

        public ICommand ExportWordCommand { get; private set; }

        public ICommand ShowExportPdfPopoverCommand { get; private set; }

        public ICommand ExportCustomPdfCommand { get; private set; }

        public ICommand ExportDetailedPdfCommand { get; private set; }

        public ICommand IssueSelectedCommand { get; private set; }

        public ICommand ShowListFiltersCommand { get; private set; }

        public ICommand ToggleSortCommand { get; private set; }

        public ICommand ToggleIssueSourceFilter { get; private set; }

        public ICommand EnableMultiSelectCommand { get; private set; }

        public ICommand DisableMultiSelectCommand { get; private set; }

        public ICommand ToggleSelectUnselectAllCommand { get; private set; }

        public ICommand SelectListSourceCommand { get; private set; }

        private bool IsDocumentListSource => _listSource == BrowseListSource.Document;

        private bool IsFolderListSource => _listSource == BrowseListSource.Folder;

        private bool IsProjectListSource => _listSource == BrowseListSource.Project;

        private bool IsNotInRootFolder => _folderId != null;

        public IssuesViewModel(
            IMvxPluralLanguageBinder localize,
            IProjectService projectService,
            IIssuesFilterService issuesFilterService,
            ILannoDorFileDownloadCache downloadCache,
            IFileManager fileManager)
        {
            _localize = localize;
            _projectService = projectService;
            _issuesFilterService = issuesFilterService;
            _downloadCache = downloadCache;
            _fileManager = fileManager;

            // Throttle waits for 300 ms of quiet in the shared collection before emitting. A burst
            // of changes, such as many issues arriving at once, then causes a single rebuild.
            var issuesChanged = ObserveIssuesCollectionChanged()
                .Throttle(TimeSpan.FromMilliseconds(300));
            SubscribeWithPersistence(issuesChanged, _ =>
            {
                RefreshItems();
            });

            // Both handlers run on the main thread. Opening a document shows its preview modal,
            // and an assignee update ends multi-select.
            var openDocumentToken = _messenger.SubscribeOnMainThread<IssueOpenDocumentMessage>(m => GoToDocumentViewerIssue(m));
            var updateAssigneesToken = _messenger.SubscribeOnMainThread<IssuesAssigneesUpdatedMessage>(_ => DisableMultiSelection());

            // Ties the messenger tokens and both row subscriptions to Subscriptions, so they are
            // released together when it is disposed.
            Disposable.Create(() =>
            {
                _messenger.Unsubscribe<IssueOpenDocumentMessage>(openDocumentToken);
                _messenger.Unsubscribe<IssuesAssigneesUpdatedMessage>(updateAssigneesToken);
                _itemsSelectedChangeSubcription.Dispose();
                _itemsChangeSubcription.Dispose();
            }).DisposeWith(Subscriptions);

            // Only stores the id; see _issueId.
            Observe(
                IssueTrackingService.GetAndObserveFilterBySingleIssueId(),
                issueId => _issueId = issueId);

            Observe(_issuesFilterService.GetAndObserveNbIssuesFilters(), nbIssuesFilters => ActiveFiltersCount = nbIssuesFilters);
        }

        /// <summary>
        /// Turns CollectionChanged events into Unit pulses. The handler is added when the
        /// observable is subscribed and removed when that subscription is disposed, and each step
        /// reads IssueTrackingService.Issues at that moment.
        /// </summary>
        private IObservable<Unit> ObserveIssuesCollectionChanged()
        {
            return Observable
                .FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                    h => IssueTrackingService.Issues.CollectionChanged += h,
                    h => IssueTrackingService.Issues.CollectionChanged -= h)
                .SelectUnit();
        }

        private void GoToDocumentViewerIssue(IssueOpenDocumentMessage message)
        {
            // The preview gets both the document id and the issue id, and it reads Document from
            // the row's IssueDetails without a null check.
            var i = message.IssueItemViewModel.IssueDetails;
            ShowModalViewModel<IssueDocumentPreviewViewModel>(
                true,
                parameterValuesObject: new { documentId = i.Document.Id, issueId = i.Id });
        }

        public override void ViewWillAppear(bool isFirstTime)
        {
            base.ViewWillAppear(isFirstTime);

            // This runs on every appearance, not just the first, so each return to the screen
            // requests a sync.
            Mvx.IoCProvider.Resolve<GlobalSyncService>().RequestManualSync(true, true);
        }

        public override void Prepare(LegacyNavigationModel parameter)
        {
            // An entry point also starts a download of the current project in the background;
            // Prepare does not wait for it.
            IsEntryPoint = parameter.Get("isEntryPoint", b => b.SafeToBool());
            if (IsEntryPoint)
            {
                IssueTrackingService.SyncDownCurrentProject().FireAndForget();
            }

            _documentId = parameter.Get("documentId", id => id.SafeToNullableGuid());
            _folderId = parameter.Get("folderId", id => id.SafeToNullableGuid());

            // The document id takes priority: if both a document id and a folder id arrive, the
            // scope is Document. The folder name is still stored by the check below, so folder
            // scope can be chosen later.
            if (_documentId != null)
            {
                _documentName = parameter.Get("documentName");
                _documentRevisionOf = parameter.Get("documentRevisionOf", id => id.SafeToNullableGuid());
                _listSource = BrowseListSource.Document;
            }
            else if (_folderId != null)
            {
                _listSource = BrowseListSource.Folder;
            }
            else
            {
                _listSource = BrowseListSource.Project;
            }

            if (_folderId != null)
            {
                _folderName = parameter.Get("folderName");
            }

            ToggleSortCommand.RaiseCanExecuteChanged();
        }

        protected override void InitCommands()
        {
            base.InitCommands();

            // The export commands share the AnyItemsSelected guard, and they re-check it when
            // CurrentContextInfo changes.
            CreateIssueCommand = CommandFactory.CreateCommand(() => ShowModalViewModel<IssueSelectCategoryViewModel>());
            AssignToIssuesCommand = CommandFactory.CreateCommand(AssignToIssues, CanAssignToIssues);
            ExportCsvCommand = CommandFactory.CreateAsyncCommand(() => Export("text/csv"), () => AnyItemsSelected);
            ExportWordCommand = CommandFactory.CreateAsyncCommand(() => Export("application/vnd.ms-word.document.macroEnabled.12"), () => AnyItemsSelected);
            // The originating view is passed through to the popover. The custom and detailed PDF
            // commands later receive that popover back so they can close it first.
            ShowExportPdfPopoverCommand = CommandFactory.CreateCommand<object>(originatingView => ShowPopoverViewModel<IssuesSelectPdfExportViewModel>(originatingView), _ => AnyItemsSelected);
            ExportCustomPdfCommand = CommandFactory.CreateAsyncCommand<IssuesSelectPdfExportViewModel>(NavigateToCustomPdfExport);
            ExportDetailedPdfCommand = CommandFactory.CreateAsyncCommand<IssuesSelectPdfExportViewModel>(ExportPdf);

            IssueSelectedCommand = CommandFactory.CreateCommand<IssueItemViewModel>(SelectIssue);
            ShowListFiltersCommand = CommandFactory.CreateCommand<object>(ShowListFilters);
            // The argument only decides between flipping the direction and switching the method;
            // see SortMethod.
            ToggleSortCommand = CommandFactory.CreateCommand<IssueSortMethod>(SortMethod);

            ToggleIssueSourceFilter = CommandFactory.CreateCommand<object>(ShowIssuesSourceFilter, _ => CanExecuteToggleIssueSourceFilter);

            EnableMultiSelectCommand = CommandFactory.CreateCommand(EnableMultiSelection);
            DisableMultiSelectCommand = CommandFactory.CreateCommand(DisableMultiSelection);
            ToggleSelectUnselectAllCommand = CommandFactory.CreateCommand(ToggleSelectUnselectAll);

            SelectListSourceCommand = CommandFactory.CreateCommand<BrowseListSource>(SelectListSource);
        }

        public override void Start()
        {
            base.Start();

            // CloseAllModals closes this view model too, and the token is released with
            // Subscriptions.
            _closeAllToken = _messenger.SubscribeOnMainThread<CloseAllModals>(_ => Close());
            Disposable.Create(() => _messenger.Unsubscribe<CloseAllModals>(_closeAllToken)).DisposeWith(Subscriptions);
        }

        public override async Task Initialize()
        {
            await base.Initialize();

            // Grouping and sorting are restored from the per-project settings before the first
            // build. GetObservableList itself does not sort; IssueSorting is exposed for binding
            // and copied into export requests.
            var projectSettings = await _projectService.GetSettings(IssueTrackingService.CurrentProjectId);
            GroupByStatus = projectSettings.GroupByStatus;
            IssueSorting = new IssueSorting
            {
                SortMethod = projectSettings.IssueSortMethod,
                SortDirection = projectSettings.IssueSortDirection
            };

            RefreshItems();
        }

        private void SelectListSource(BrowseListSource listSource)
        {
            // Choosing the current scope again does nothing, which avoids a needless rebuild.
            if (_listSource == listSource)
            {
                return;
            }

            // CanExecuteToggleIssueSourceFilter is not refreshed here because it depends on the
            // stored ids, not on the scope.
            _listSource = listSource;
            RefreshItems();
            RaisePropertyChanged(nameof(CanCreateAnIssue));
            RaisePropertyChanged(nameof(ShowDocumentLink));
            RaisePropertyChanged(nameof(ShowDocumentLinkText));
            RaisePropertyChanged(nameof(ShowDocumentLinkTitle));
        }

        public void RefreshItems()
        {
            // The new list holds the same row instances as the shared collection, so Selected
            // flags survive a rebuild. A row that is selected and then filtered out stays selected
            // but no longer counts, because every count and export reads Items.
            Items = GetObservableList();

            // Selection changes are tracked only during multi-select, to keep the toolbar count
            // current. User-status changes are always tracked, and any of them triggers another
            // full rebuild, which resubscribes to the rows of the new list.
            if (MultiSelectionActivated)
            {
                // Update issue statur in toolbar on selected changed
                _itemsSelectedChangeSubcription.Disposable = SubscribeToChanges(
                    Items.Select(x => x.SelectedChanged()),
                    _ => UpdateContextInfo());
            }

            // Reload data on user status changed
            _itemsChangeSubcription.Disposable = SubscribeToChanges(
                Items.Select(i => i.UserStatusChanged()),
                _ => RefreshItems());

            // The title embeds the row count, so it must be raised after each replacement of
            // Items.
            RaisePropertyChanged(() => IssuesTitle);
        }

        private ObservableList<IssueItemViewModel> GetObservableList()
        {
            // A single-issue filter applies only if that issue is still in the collection;
            // otherwise the full collection is used. In the single-issue case the other filters
            // below still apply to that one row.
            var singleIssue = _issueId != null
                ? IssueTrackingService.Issues.FirstOrDefault(x => x.IssueDetails?.Id == _issueId)
                : null;
            // Rows without IssueDetails are dropped from the full list because every later filter
            // dereferences IssueDetails.
            IEnumerable<IssueItemViewModel> filters = singleIssue != null
                ? new[] { singleIssue }
                : IssueTrackingService.Issues.Safe().Where(x => x.IssueDetails != null);

            // Each set is read once per build. The LINQ chain below is deferred and captures these
            // locals, and it is evaluated when the ObservableList is constructed at the end.
            var statusFilters = _issuesFilterService.IssueStatusFilters;
            var generalFilters = _issuesFilterService.IssueGeneralFilters;
            var listFilters = _issuesFilterService.IssueListFilters;
            var locationFilters = _issuesFilterService.IssueLocationFilters;
            var assigneeFilters = _issuesFilterService.IssueAssigneeFilters;
            var categoryFilters = _issuesFilterService.IssueCategoryFilters;
            var priorityFilters = _issuesFilterService.IssuePriorityFilters;
            var recentChangesFilters = _issuesFilterService.IssueRecentChangesFilters;
            var customFieldsFilters = _issuesFilterService.IssueCustomValueFilters;

            var shouldFilterOnlyForDoc = IsDocumentListSource;
            var shouldFilterOnlyForFolder = IsFolderListSource;
            var shouldFilterBySearchQuery = !string.IsNullOrEmpty(SearchQuery);
            // The bounded filters are applied only when not every value is chosen. An empty set
            // also counts as "not every value", but it then filters nothing out; see the
            // recent-changes predicate.
            var shouldFilterByStatus = statusFilters?.Count() != _issueStatusEnumCount;
            var shouldFilterByGeneral = generalFilters?.Count() != _issueGeneralEnumCount;
            var shouldFilterByRecentChanges = recentChangesFilters?.Count() != _issueRecentChangesEnumCount;
            // Id-based filters have no fixed total: an empty set means no filter, and any id turns
            // the filter on.
            var shouldFilterByList = listFilters.Any();
            var shouldFilterByLocation = locationFilters.Any();
            var shouldFilterByAssignee = assigneeFilters.Any();
            var shouldFilterByCategory = categoryFilters.Any();
            var shouldFilterByPriority = priorityFilters.Any();
            var shouldFilterBycustomFields = customFieldsFilters.Any();
            // The general flags follow the count rule, so ticking every general option disables
            // all of them, including "relevant to me".
            var shouldFilterByRelevantToMe = shouldFilterByGeneral && generalFilters.Contains(IssueGeneral.RelevantToMe);
            var shouldFilterByCreatedByMe = shouldFilterByGeneral && generalFilters.Contains(IssueGeneral.CreatedByMe);
            var shouldFilterByFlagged = shouldFilterByGeneral && generalFilters.Contains(IssueGeneral.FlaggedItems);
            var shouldFilterByMayComplete = shouldFilterByGeneral && generalFilters.Contains(IssueGeneral.MayComplete);
            // When both "created by me" and "relevant to me" are chosen, they combine as OR
            // (either condition) rather than AND.
            var shouldFilterForMineAndByMe = shouldFilterByGeneral
                                            && generalFilters.Contains(IssueGeneral.CreatedByMe)
                                            && generalFilters.Contains(IssueGeneral.RelevantToMe);

            if (shouldFilterOnlyForDoc)
            {
                // This matches the document and all its revisions. For example, opening revision B
                // of document A gives docId A, which matches issues on A and on any document whose
                // RevisionOf is A, B included.
                var docId = _documentRevisionOf ?? _documentId;
                filters = filters.Where(i => i.IssueDetails.Document?.Id == docId
                                            || i.IssueDetails.Document?.RevisionOf == docId);
            }

            if (shouldFilterOnlyForFolder)
            {
                // Only issues on documents directly inside the folder match, and issues without a
                // document never match.
                filters = filters.Where(i => i.IssueDetails.Document != null
                                            && i.IssueDetails.Document.ParentFolderId == _folderId);
            }

            if (shouldFilterBySearchQuery)
            {
                // Each field is compared in lower case as a substring. Matching on the issue
                // number as text means "12" finds issues 12, 112 and 120.
                filters = filters.Where(i =>
                    i.IssueDetails.Category?.Title.ToLower().Contains(SearchQuery.ToLower()) == true ||
                    i.IssueDetails.Description?.ToLower().Contains(SearchQuery.ToLower()) == true ||
                    i.IssueDetails.Number.ToString().Contains(SearchQuery.ToLower()) ||
                    i.IssueDetails.Category?.Acronym.ToLower().Contains(SearchQuery.ToLower()) == true ||
                    i.IssueDetails.Tasks.Safe().Any(t => t.Assignee?.FullName?.ToLower().Contains(SearchQuery.ToLower()) == true) ||
                    i.IssueDetails.CreatedBy?.FullName?.ToLower().Contains(SearchQuery.ToLower()) == true ||
                    i.DocumentTitle?.ToLower().Contains(SearchQuery.ToLower()) == true);
            }

            if (shouldFilterByStatus)
            {
                // Keeps issues whose row status is one of the chosen statuses.
                filters = filters.Where(i => statusFilters.Contains(i.Status));
            }

            if (shouldFilterByList)
            {
                filters = filters.Where(i => listFilters.Contains(i.IssueDetails.IssueType?.Id ?? Guid.Empty));
            }

            if (shouldFilterByLocation)
            {
                filters = filters.Where(i => locationFilters.Contains(i.IssueDetails.IssueLocation?.Id ?? Guid.Empty));
            }

            if (shouldFilterByAssignee)
            {
                // This delegates to FilterOnSelectedAssignees, which also handles the unassigned
                // option.
                filters = FilterOnSelectedAssignees(filters, assigneeFilters);
            }

            if (shouldFilterByCategory)
            {
                filters = filters.Where(i => categoryFilters.Contains(i.IssueDetails.Category?.Id ?? Guid.Empty));
            }

            if (shouldFilterByPriority)
            {
                filters = filters.Where(i => priorityFilters.Contains(i.IssueDetails.IssuePriority.Id));
            }

            // The windows are cumulative and counted back from the project's current date. When
            // several ranges are chosen, the first match in the order Today, 1–3, 4–7, 7–14 wins,
            // which is the shortest window. The date part of LastModified is compared as stored
            // and is not converted to the project time zone.
            if (shouldFilterByRecentChanges)
            {
                filters = filters.Where(i =>
                {
                    var todayInProjectTimezone = DateTimeOffset.Now.ToTimezone(i.IssueDetails.Project.Timezone).Date;
                    var issueLocalLastModified = i.IssueDetails.LastModified.Date;

                    if (recentChangesFilters.Contains(IssueRecentChange.Today))
                    {
                        // For example, with the project date on the 10th, "today" keeps issues
                        // modified on the 9th or later, so yesterday is included.
                        return issueLocalLastModified >= todayInProjectTimezone.AddDays(-1);
                    }
                    else if (recentChangesFilters.Contains(IssueRecentChange.OneToThreeDays))
                    {
                        return issueLocalLastModified >= todayInProjectTimezone.AddDays(-3);
                    }
                    else if (recentChangesFilters.Contains(IssueRecentChange.FourToSevenDays))
                    {
                        return issueLocalLastModified >= todayInProjectTimezone.AddDays(-7);
                    }
                    else if (recentChangesFilters.Contains(IssueRecentChange.SevenToFourteenDays))
                    {
                        return issueLocalLastModified >= todayInProjectTimezone.AddDays(-14);
                    }

                    // This is reached when the set is empty, or holds only values not listed
                    // above; the issue is then kept.
                    return true;
                });
            }

            if (shouldFilterBycustomFields)
            {
                // The chosen custom values are grouped by the field they belong to. An issue must
                // match every such field, and it matches a field when its value for that field is
                // among the chosen values. That is OR within a field and AND across fields: chosen
                // Red and Blue for one field plus High for another requires (Red or Blue) and
                // High.
                var fieldIds = IssueTrackingService.IssueCustomValues
                    .Where(v => customFieldsFilters.Contains(v.Id))
                    .Select(v => v.FieldId).Distinct().ToArray();

                filters = filters.Where(i =>
                    fieldIds.All(f =>
                    {
                        var valueRelation = i.IssueDetails.FieldValueRelations.FirstOrDefault(r => r.FieldId == f);
                        return customFieldsFilters.Contains(valueRelation?.ValueId ?? Guid.Empty);
                    })
                );
            }

            // General filters
            if (shouldFilterByFlagged)
            {
                // Only issues whose flag is visible remain.
                filters = filters.Where(i => i.IssueDetails.IsFlagVisible);
            }

            if (shouldFilterByMayComplete)
            {
                filters = filters.Where(i => FilterIfMayComplete(i));
            }

            if (shouldFilterForMineAndByMe)
            {
                // The chain is ordered so the combined OR case is checked first. Otherwise
                // choosing both options would apply only "created by me".
                filters = filters.Where(i => i.IssueDetails.CreatedBy?.UserId == CurrentAccount.Id
                                          || i.IssueDetails.Tasks.Safe().Any(t => t.Assignee?.UserId == CurrentAccount.Id));
            }
            else if (shouldFilterByCreatedByMe)
            {
                filters = filters.Where(i => i.IssueDetails.CreatedBy?.UserId == CurrentAccount.Id);
            }
            else if (shouldFilterByRelevantToMe)
            {
                filters = filters.Where(i => i.IssueDetails.Tasks.Safe().Any(t => t.Assignee?.UserId == CurrentAccount.Id));
            }

            return new ObservableList<IssueItemViewModel>(filters);

            /// <summary>
            /// Checks if the current user has tasks on the issue, all tasks of the other users are completed and at least one task of the current user is not
            /// </summary>
            bool FilterIfMayComplete(IssueItemViewModel i)
            {
                // Tasks is used without Safe() here, unlike the other filters.
                var tasks = i.IssueDetails.Tasks;
                var tasksFromMe = tasks.Where(t => t.Assignee?.UserId == CurrentAccount?.Id).ToList();
                var tasksFromOthers = tasks.Where(t => t.Assignee?.UserId != CurrentAccount?.Id).ToList();

                // All() is true on an empty task list, so an issue with no tasks, or with only
                // unassigned tasks, never qualifies.
                if (tasks.All(t => t.Assignee == null)) return false;

                // Unassigned tasks fall into tasksFromOthers and must also be complete. The
                // comparison relies on the order of IssueStatus values: one open task of mine plus
                // other tasks at Completed or later returns true.
                if (tasksFromMe.Any())
                {
                    return tasksFromOthers.All(t => t.Status >= IssueStatus.Completed)
                           && tasksFromMe.Any(t => t.Status < IssueStatus.Completed);
                }

                return false;
            }
        }

        private IssueItemViewModel[] FilterOnSelectedAssignees(IEnumerable<IssueItemViewModel> issueList, IList<Guid> assigneeFilters)
        {
            // The unassigned pseudo-user admits issues with no tasks and issues with at least one
            // unassigned task. Otherwise an issue matches when any task's assignee is in the set.
            var allowUnassigned = assigneeFilters.Contains(Constants.IssueTracking.UnassignedUserId);
            var filteredIssues = issueList
                    .Where(i => ((i.IssueDetails.Tasks.None() && allowUnassigned)
                        || i.IssueDetails.Tasks.Safe().Any(t => (t.Assignee == null && allowUnassigned)
                                                    || t.Assignee != null && assigneeFilters.Contains(t.Assignee.UserId))))
                    .Distinct();

            // The result is materialized here, so this stage of the chain runs once, at the point
            // of the call, instead of being deferred.
            return filteredIssues.ToArray();
        }

        private void ShowListFilters(object originatingView)
        {
            // The filter service is told a filter session is active before the popover opens.
            _issuesFilterService.IssueFilterIsActive.OnNext(true);
            ShowPopoverViewModel<IssuesListFilterViewModel>(originatingView);
        }

        private void ShowIssuesSourceFilter(object originatingView)
        {
            // The names are passed so the popover can label the document and folder choices.
            ShowPopoverViewModel<IssuesSourceFilterViewModel>(originatingView, new { documentName = _documentName, folderName = _folderName });
        }

        private void SelectIssue(IssueItemViewModel item)
        {
            // During multi-select a tap only toggles the row; otherwise it opens the issue's
            // detail modal.
            if (_multiSelectionActivated)
            {
                item.Toggle();
            }
            else
            {
                ShowModalViewModel<IssueDetailViewModel>(parameterValuesObject: new { issueId = item.IssueDetails.Id });
            }
        }

        private void SortMethod(IssueSortMethod issueSortMethod)
        {
            var sortMethod = IssueSorting.SortMethod;
            var sortDirection = IssueSorting.SortDirection;

            // Tapping the current method flips the direction. Tapping any other method alternates
            // between CreationDate and Number while keeping the direction. For example, Number ASC
            // then CreationDate gives CreationDate ASC, and tapping CreationDate again gives
            // CreationDate DESC.
            if (issueSortMethod == IssueSorting.SortMethod)
            {
                sortDirection = IssueSorting.SortDirection == IssueSortDirection.ASC ? IssueSortDirection.DESC : IssueSortDirection.ASC;
            }
            else
            {
                sortMethod = IssueSorting.SortMethod == IssueSortMethod.CreationDate ? IssueSortMethod.Number : IssueSortMethod.CreationDate;
            }

            // A new IssueSorting instance is assigned so SetProperty sees a changed value and
            // notifies the view.
            IssueSorting = new IssueSorting
            {
                SortMethod = sortMethod,
                SortDirection = sortDirection
            };

            // Saving runs in the background; the on-screen sort has already changed whether or not
            // the save succeeds.
            UpdateSortProjectSettings(sortMethod, sortDirection).FireAndForget();
        }

        private async Task UpdateSortProjectSettings(IssueSortMethod sortMethod, IssueSortDirection sortDirection)
        {
            // This is a read-modify-write of the whole settings object, changing only the two sort
            // fields.
            var projectSettings = await _projectService.GetSettings(IssueTrackingService.CurrentProjectId);
            projectSettings.IssueSortDirection = sortDirection;
            projectSettings.IssueSortMethod = sortMethod;
            await _projectService.SetSettings(projectSettings);
        }

        private void EnableMultiSelection()
        {
            if (MultiSelectionActivated)
            {
                return;
            }

            // Entering multi-select selects every shown row.
            MultiSelectionActivated = true;
            foreach (var item in Items.Where(x => !x.Selected))
            {
                item.Selected = true;
            }

            // Update issue statur in toolbar on selected changed
            _itemsSelectedChangeSubcription.Disposable = SubscribeToChanges(
                Items.Select(x => x.SelectedChanged()),
                _ => UpdateContextInfo());

            UpdateContextInfo();
        }

        private void DisableMultiSelection()
        {
            // Leaving multi-select stops selection tracking but leaves each row's Selected flag
            // and CurrentContextInfo unchanged.
            MultiSelectionActivated = false;
            _itemsSelectedChangeSubcription.Disposable = null;
        }

        private void ToggleSelectUnselectAll()
        {
            // If anything is selected, every selected row is cleared; otherwise every row is
            // selected. For example, 3 of 10 selected leads to all 10 cleared and the toggle set
            // to false.
            var shouldUnselectAll = AnyItemsSelected;
            foreach (var item in Items.Where(x => x.Selected == shouldUnselectAll))
            {
                item.Selected = !shouldUnselectAll;
            }

            SelectAllToggleValue = !shouldUnselectAll;
        }

        private void UpdateContextInfo()
        {
            // This only runs during multi-select, because the toolbar text is shown only then.
            if (!MultiSelectionActivated)
            {
                return;
            }

            // The plural form is picked by count and the count is also formatted in. For example,
            // 3 selected uses the plural text for 3 with 3 inserted.
            var nbIssues = Items.Count(i => i.Selected);
            CurrentContextInfo = new ContextInfo(
                string.Format(_localize.GetPluralText("multiselection_x_item_selected", nbIssues), nbIssues));
        }

        /// <summary>
        /// Assigning is allowed when something is selected and the user either may edit others'
        /// issues or owns every selected issue.
        /// </summary>
        private bool CanAssignToIssues() => AnyItemsSelected
                                            && (CanEditOtherIssueAssignees || Items.Where(i => i.Selected).All(i => i.IssueDetails.IsOwner));

        private void AssignToIssues()
        {
            // Only the ids of selected rows that are in Items are passed.
            ShowViewModel<IssueSelectAssigneeViewModel, IEnumerable<Guid>>(Items
                .Where(i => i.Selected)
                .Select(i => i.IssueDetails.Id));
        }

        /// <summary>
        /// Exports the selected issues of current <see cref="Items"/> in the given format
        /// </summary>
        private Task Export(string mimeType)
        {
            async Task ExportTask(Guid? folderId, Guid? documentId, IssueExportRequest request)
            {
                // The alert appears only after the service export completes without throwing. An
                // exception skips it and is handled by the outer Export.
                await IssueTrackingService.Export(folderId, documentId, request);
                await AsyncAlert.ShowSystem(
                    Localize("issue_export_details_title"),
                    Localize("issue_export_details_message"),
                    Localize("ok"));
            }

            return Export(ExportTask, mimeType);
        }

        /// <summary>
        /// The bytes are written to a temporary path in the share cache and then offered through
        /// the share popover as a CSV file.
        /// </summary>
        private void ShareCsv(string fileName, byte[] content)
        {
            var cacheFilePath = _downloadCache.GetShareCacheTempFileName(fileName);
            _fileManager.SaveFile(cacheFilePath, content);
            ShowShareFilePopoverViewModel(null, cacheFilePath, fileName, FileType.Csv);
        }

        public async Task Export(Func<Guid?, Guid?, IssueExportRequest, Task> exportTask, string mimeType)
        {
            // Offline, the user sees an alert and nothing is exported; no progress indicator is
            // shown.
            if (!ConnectivityService.IsConnected)
            {
                await AsyncAlert.ShowSystem(
                    Localize("connectivity_error_title"),
                    Localize("connectivity_errror_message_issueexport"),
                    Localize("ok"));
                return;
            }

            try
            {
                using (Progress(true, true))
                {
                    // The ids sent follow the current scope, not what Prepare received. In project
                    // scope both are null even when a document or folder id is known.
                    var folderId = IsFolderListSource ? _folderId : null;
                    var documentId = IsDocumentListSource ? _documentId : null;
                    var request = await GetExportRequest(mimeType);
                    await exportTask(folderId, documentId, request);
                    // Multi-select ends only after a successful export.
                    DisableMultiSelectCommand.ExecuteIfPossible();
                }
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                e.LogException();
                await ShowGenericErrorMessage();
            }
        }

        private async Task NavigateToCustomPdfExport(IssuesSelectPdfExportViewModel popoverToClose)
        {
            // The popover is closed before the export screen opens, so the two are not shown
            // together.
            await NavigationService.Close(popoverToClose);

            var issuePdfExportModel = new Models.IssuesExportModel();

            issuePdfExportModel.FolderId = IsFolderListSource ? _folderId : null;
            issuePdfExportModel.DocumentId = IsDocumentListSource ? _documentId : null;
            issuePdfExportModel.ExportRequest = await GetExportRequest("application/pdf");
            // The export screen returns whether it succeeded. Only then is the PDF command
            // re-checked and multi-select ended; on false the selection stays for another attempt.
            var success = await ShowViewModelWithResult<IssuesExportViewModel, Models.IssuesExportModel, bool>(issuePdfExportModel);
            if (success)
            {
                ShowExportPdfPopoverCommand.RaiseCanExecuteChanged();
                DisableMultiSelectCommand.ExecuteIfPossible();
            }
        }

        private async Task ExportPdf(IssuesSelectPdfExportViewModel popoverToClose)
        {
            // The popover is closed first, and then the common export path runs with the PDF mime
            // type.
            await NavigationService.Close(popoverToClose);
            await Export("application/pdf");
        }

        private async Task<IssueExportRequest> GetExportRequest(string mimeType)
        {
            var project = await _projectService.GetSimpleProject(IssueTrackingService.CurrentProjectId);

            DateTimeOffset? dateRecentChangesBefore = null;
            DateTimeOffset? dateRecentChangesAfter = null;
            // The server gets a date window, not a range enum. The window runs from N days before
            // today to the end of today in the project's time zone. For example, with today on
            // the 10th, OneToThreeDays sends after the 7th and before the 11th. Only the first
            // selected range is used.
            if (_issuesFilterService.IssueRecentChangesFilters is not null
                && _issuesFilterService.IssueRecentChangesFilters.Any())
            {
                // This is midnight of the project's current date, converted back to an absolute
                // time, so the window edges fall on project-local midnights.
                var today = DateTimeOffset.Now.ToTimezone(project.Timezone).Date.FromTimezone(project.Timezone);
                dateRecentChangesBefore = today.AddDays(1);
                var selectedIssueRecentChange = _issuesFilterService.IssueRecentChangesFilters.FirstOrDefault();
                switch (selectedIssueRecentChange)
                {
                    case IssueRecentChange.Today:
                        dateRecentChangesAfter = today.AddDays(-1);
                        break;
                    case IssueRecentChange.OneToThreeDays:
                        dateRecentChangesAfter = today.AddDays(-3);
                        break;
                    case IssueRecentChange.FourToSevenDays:
                        dateRecentChangesAfter = today.AddDays(-7);
                        break;
                    case IssueRecentChange.SevenToFourteenDays:
                        dateRecentChangesAfter = today.AddDays(-14);
                        break;
                }
            }

            // Unlike the local list, the raw filter sets are sent as they are, so full sets are
            // not dropped by the count rule. The general flags are sent independently, even when
            // both "created by me" and "relevant to me" are set.
            var request = new IssueExportRequest
            {
                MimeType = mimeType,
                ContentDefinition = new IssueExportContentDefinition
                {
                    Filters = new IssueExportFilters
                    {
                        SearchString = SearchQuery,
                        IsAssignedToUserOnly = _issuesFilterService.IssueGeneralFilters.Contains(IssueGeneral.RelevantToMe),
                        IsCreatedByUserOnly = _issuesFilterService.IssueGeneralFilters.Contains(IssueGeneral.CreatedByMe),
                        IsFlaggedOnly = _issuesFilterService.IssueGeneralFilters.Contains(IssueGeneral.FlaggedItems),
                        IsItemsUserCanCompleteOnly = _issuesFilterService.IssueGeneralFilters.Contains(IssueGeneral.MayComplete),
                        IssueSortDirection = IssueSorting.SortDirection,
                        IssueSortMethod = IssueSorting.SortMethod,
                        IsGroupedByStatus = GroupByStatus,
                        Statuses = _issuesFilterService.IssueStatusFilters.ToArray(),
                        IssueTypeIds = _issuesFilterService.IssueListFilters.Select(l => (Guid?)l).ToList(),
                        IssueLocationIds = _issuesFilterService.IssueLocationFilters.Select(l => (Guid?)l).ToList(),
                        CategoryIds = _issuesFilterService.IssueCategoryFilters.ToList(),
                        PriorityIds = _issuesFilterService.IssuePriorityFilters.ToList(),
                        AssigneeIds = _issuesFilterService.IssueAssigneeFilters.ToList(),
                        CustomValueIds = _issuesFilterService.IssueCustomValueFilters.ToList(),
                        DateRecentChangesBefore = dateRecentChangesBefore,
                        DateRecentChangesAfter = dateRecentChangesAfter,
                    }
                }
            };

            // When every row in Items is selected, no ids are sent and the server relies on the
            // filters alone. Otherwise only the selected rows are listed: for example, 4 of 10
            // selected sends those 4 ids.
            if (Items.Any(i => !i.Selected))
            {
                // Both Filters and IssueIds are sent since:
                // - The user might want to export data filtered in different formats in the future
                //   e.g. "Export With the current settings to PDF Without the current settings to Excel", having both allows this combo.
                // - The backend won't validate both are used together as it would prevent the future customization needed soon.
                request.ContentDefinition.IssuesIds = Items.Where(i => i.Selected).Select(i => i.IssueDetails.Id).ToList();
            }

            return request;
        }

        private IDisposable SubscribeToChanges(IEnumerable<IObservable<Unit>> changes, Action<Unit> action)
        {
            // The per-row observables are merged into one stream. Throttle waits for 200 ms of
            // quiet, so a burst such as select-all gives one callback. Results are delivered on
            // the synchronization context current at subscription time. An error is logged and, as
            // in Rx, ends the subscription.
            return Observable
                .Merge(changes)
                .Throttle(TimeSpan.FromMilliseconds(200))
                .ObserveOn(SynchronizationContext.Current)
                .Subscribe(action, ex => ex.LogException());
        }
    }
}
