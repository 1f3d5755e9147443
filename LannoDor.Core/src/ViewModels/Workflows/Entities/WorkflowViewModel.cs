/*
 * Wraps one workflow entity as a bindable view model. The constructor copies the entity's fields
 * into notifying properties, builds dropdown lists for statuses, priorities, assignees,
 * disciplines and raisers, and orders comments and history newest first. Edits land on these
 * properties; ToWorkflow copies them back into the same entity instance, and HasChanges compares
 * the two sides field by field. Photos, documents and files are filled afterwards through the
 * Initialize and Insert methods, which also update the entity's arrays when not initializing.
 * Status, priority and comment changes are sent to the workflow service at once rather than
 * waiting for ToWorkflow.
 */
namespace LannoDor.Core.ViewModels.Workflows.Entities {
    /// <summary>
    /// Dispose releases only what _subscriptions holds. ISearchableItem is served by
    /// SearchableText, and ICommentsViewModel by Comments, CommentText and AddCommentCommand.
    /// </summary>
    public class WorkflowViewModel : LannoDor.Core.ViewModels.Browse.ItemViewModel, LannoDor.Core.ViewModelsContext.IKeyObject, System.IDisposable, LannoDor.Client.Interfaces.ISearchableItem, LannoDor.Core.Interfaces.Workflow.IWorkflowViewModel, LannoDor.Core.Interfaces.ICommentsViewModel {
        private readonly LannoDor.Core.Interfaces.IWorkflowService _workflowService;
        private readonly LannoDor.Core.Interfaces.IFeatureService _featureService;
        private readonly LannoDor.Core.PlatformIntegrations.IAsyncAlert _asyncAlert;
        private readonly LannoDor.Logging.ILoggerFactory _loggerFactory;
        private bool _isDisposed;
        /// <summary>
        /// The wrapped entity. The constructor rejects null, so getters use it without checks. Id
        /// and ProjectId read through to it. ToWorkflow, SaveStatus, OnPriorityChanged and the
        /// photo, document and file methods all write back into this same instance, so it is shared
        /// with whoever passed it in.
        /// </summary>
        private readonly LannoDor.Client.Entities.Workflow.Workflow _source;
        /// <summary>
        /// Compared with User.UserId, not with the project relation id, when marking dropdown items
        /// as the current user and in IsAssigneeCurrentUser. It is also handed to every
        /// CommentViewModel built here.
        /// </summary>
        private readonly System.Guid _currentUserId;
        private string _name;
        private string _reference;
        private int _number;
        private string _description;
        private string _moreInformation;
        private string _resolution;
        private string _workflowNumber;
        private LannoDor.Client.Entities.Workflow.ProjectWorkflowStatusType _workflowStatusType;
        private System.Nullable<System.DateTimeOffset> _dateRequired;
        private System.Nullable<System.DateTimeOffset> _dateOpened;
        private System.Nullable<System.DateTimeOffset> _dateClosed;
        private System.Nullable<decimal> _costImpact;
        private System.Nullable<decimal> _scheduleImpact;
        private System.Nullable<System.DateTimeOffset> _createdOn;
        private LannoDor.Client.Entities.DailyReport.User _createdBy;
        /// <summary>
        /// Holds the last status accepted by OnStatusChanged. A refused change reverts
        /// SelectedStatus to this value, and a saved change moves it forward.
        /// </summary>
        private LannoDor.Core.Interfaces.IStatusDropdownItem _previousStatus;
        private LannoDor.Core.Interfaces.IStatusDropdownItem _selectedStatus;
        private LannoDor.Core.Interfaces.IStatusDropdownItem _selectedPriority;
        private LannoDor.Core.Interfaces.IDropdownItem _selectedRaisedBy;
        /// <summary>
        /// Raised to true only by the constructor's catch, when building any of the dropdown lists
        /// throws.
        /// </summary>
        private bool _hasInvalidData;
        private string _commentText;
        private bool _hasWorkflowPins;
        private string _pinSnapshotUrl;
        private string _pinDocumentName;
        private int _pinX;
        private int _pinY;
        private int _pinDocumentWidth;
        private int _pinDocumentHeight;
        /// <summary>
        /// Zero based: CurrentPinLabel shows it plus one, and CanGoPrevious and CanGoNext test it
        /// against 0 and TotalPinCount - 1.
        /// </summary>
        private int _currentPinIndex;
        private int _totalPinCount;
        private System.Windows.Input.ICommand _nextPinCommand;
        private System.Windows.Input.ICommand _previousPinCommand;
        private System.Windows.Input.ICommand _navigateToDocumentAtPinCommand;
        private System.Windows.Input.ICommand _deletePinCommand;
        private string _pinMarkerStatusColor;
        private string _pinMarkerStatusBorderColor;
        private string _pinMarkerWorkflowNumber;
        private string _pinMarkerIconName;
        /// <summary>
        /// Has no backing field. Assigning Id changes the wrapped entity's Id directly, and
        /// HasChanges does not see the change.
        /// </summary>
        public System.Guid Id {
            get => _source.Id;
            set => _source.Id = value;
        }
        public string Name {
            get => _name;
            set {
                // Title is built from Name, so a real change must notify Title too. SetProperty
                // returns false for an equal value, and then neither notification is raised.
                if (this.SetProperty<string>(ref _name, value, "Name")) {
                    this.RaisePropertyChanged("Title");
                }
            }
        }
        public string Reference {
            get => _reference;
            // The value is cut with Truncate(…, 250) before storing. The callback gets whether the
            // stored value changed. When it did not, but the stored text differs from what was
            // passed in, Reference is still raised so a bound editor re-reads the shorter text.
            // Example: the stored value is the 250-character prefix and the user types a 251st
            // character; Truncate yields the same 250 characters, SetProperty reports no change,
            // and the extra notification resets the editor.
            set => this.SetProperty<string>(ref _reference, LannoDor.Core.Extensions.StringExtensions.Truncate(value, 250), new System.Action<bool>((bool hasChanged) => {
                    if (!hasChanged && _reference != value) {
                        this.RaisePropertyChanged("Reference");
                    }
                } ), "Reference");
        }
        public int Number {
            get => _number;
            set {
                // Both Title and WorkflowNumber depend on Number, so a real change raises Title
                // and reformats WorkflowNumber. An equal value, including 0 on a fresh instance,
                // triggers neither, which is why the constructor also calls UpdateWorkflowNumber
                // itself.
                if (this.SetProperty<int>(ref _number, value, "Number")) {
                    this.RaisePropertyChanged("Title");
                    UpdateWorkflowNumber();
                }
            }
        }
        public string Description {
            get => _description;
            // Uses the same truncate-and-renotify pattern as Reference, with a 2000-character cap.
            // A pasted 2500-character text is stored as its first 2000 characters, and the editor
            // is told to refresh even when that prefix equals what was already stored.
            set => this.SetProperty<string>(ref _description, LannoDor.Core.Extensions.StringExtensions.Truncate(value, 2000), new System.Action<bool>((bool hasChanged) => {
                    if (!hasChanged && _description != value) {
                        this.RaisePropertyChanged("Description");
                    }
                } ), "Description");
        }
        public string MoreInformation {
            get => _moreInformation;
            // Uses the same 2000-character truncate-and-renotify pattern as Description.
            set => this.SetProperty<string>(ref _moreInformation, LannoDor.Core.Extensions.StringExtensions.Truncate(value, 2000), new System.Action<bool>((bool hasChanged) => {
                    if (!hasChanged && _moreInformation != value) {
                        this.RaisePropertyChanged("MoreInformation");
                    }
                } ), "MoreInformation");
        }
        public string Resolution {
            get => _resolution;
            // Uses the same 2000-character truncate-and-renotify pattern as Description.
            set => this.SetProperty<string>(ref _resolution, LannoDor.Core.Extensions.StringExtensions.Truncate(value, 2000), new System.Action<bool>((bool hasChanged) => {
                    if (!hasChanged && _resolution != value) {
                        this.RaisePropertyChanged("Resolution");
                    }
                } ), "Resolution");
        }
        public string WorkflowNumber {
            get => _workflowNumber;
            // Only UpdateWorkflowNumber assigns this in the shown code. The setter raises only
            // WorkflowNumber itself; the Number setter raises Title.
            set => this.SetProperty<string>(ref _workflowNumber, value, "WorkflowNumber");
        }
        public LannoDor.Client.Entities.Workflow.ProjectWorkflowStatusType WorkflowStatusType {
            get => _workflowStatusType;
            set {
                // Both pending flags compare the status type with the opened and closed dates, so
                // they are raised on every assignment, even when SetProperty finds the value
                // unchanged.
                this.SetProperty<LannoDor.Client.Entities.Workflow.ProjectWorkflowStatusType>(ref _workflowStatusType, value, "WorkflowStatusType");
                this.RaisePropertyChanged("IsDateOpenedPending");
                this.RaisePropertyChanged("IsDateClosedPending");
            }
        }
        public System.Nullable<System.DateTimeOffset> DateRequired {
            get => _dateRequired;
            set {
                // DueDateHeader is computed from DateRequired on each read, so a real change
                // notifies it. IsPastDueDate is not raised here.
                if (this.SetProperty<System.Nullable<System.DateTimeOffset>>(ref _dateRequired, value, "DateRequired")) {
                    this.RaisePropertyChanged("DueDateHeader");
                }
            }
        }
        public System.Nullable<System.DateTimeOffset> DateOpened {
            get => _dateOpened;
            set => this.SetProperty<System.Nullable<System.DateTimeOffset>>(ref _dateOpened, value, "DateOpened");
        }
        public System.Nullable<System.DateTimeOffset> DateClosed {
            get => _dateClosed;
            set => this.SetProperty<System.Nullable<System.DateTimeOffset>>(ref _dateClosed, value, "DateClosed");
        }
        public System.Nullable<decimal> CostImpact {
            get => _costImpact;
            set => this.SetProperty<System.Nullable<decimal>>(ref _costImpact, value, "CostImpact");
        }
        public System.Nullable<decimal> ScheduleImpact {
            get => _scheduleImpact;
            set => this.SetProperty<System.Nullable<decimal>>(ref _scheduleImpact, value, "ScheduleImpact");
        }
        public System.Nullable<System.DateTimeOffset> CreatedOn {
            get => _createdOn;
            set => this.SetProperty<System.Nullable<System.DateTimeOffset>>(ref _createdOn, value, "CreatedOn");
        }
        public LannoDor.Client.Entities.DailyReport.User CreatedBy {
            get => _createdBy;
            set => this.SetProperty<LannoDor.Client.Entities.DailyReport.User>(ref _createdBy, value, "CreatedBy");
        }
        public LannoDor.Core.Interfaces.IStatusDropdownItem PreviousStatus {
            get => _previousStatus;
            set => this.SetProperty<LannoDor.Core.Interfaces.IStatusDropdownItem>(ref _previousStatus, value, "PreviousStatus");
        }
        public LannoDor.Core.Interfaces.IStatusDropdownItem SelectedStatus {
            get => _selectedStatus;
            set {
                // IsWorkflowStatusClosed and SelectedWorkflowStatus both look up _source.Statuses
                // by this item's Id on each read, so a real change must notify them.
                if (this.SetProperty<LannoDor.Core.Interfaces.IStatusDropdownItem>(ref _selectedStatus, value, "SelectedStatus")) {
                    this.RaisePropertyChanged("IsWorkflowStatusClosed");
                    this.RaisePropertyChanged("SelectedWorkflowStatus");
                }
            }
        }
        public LannoDor.Core.Interfaces.IStatusDropdownItem SelectedPriority {
            get => _selectedPriority;
            set => this.SetProperty<LannoDor.Core.Interfaces.IStatusDropdownItem>(ref _selectedPriority, value, "SelectedPriority");
        }
        public System.Collections.ObjectModel.ObservableCollection<LannoDor.Core.Interfaces.IDropdownItem> SelectedAssignees {
            get => _selectedAssignees;
            set {
                // Only assigning a new collection reaches this setter. Adding to or removing from
                // the current collection leaves ProjectUserAssigneeIds unchanged until another
                // collection is assigned. The ids are copied from each item's Id in collection
                // order, for example items with Ids A and B give the array [A, B].
                // ProjectUserAssigneeIds is an auto-property, so its notification is raised by
                // hand.
                if (this.SetProperty<System.Collections.ObjectModel.ObservableCollection<LannoDor.Core.Interfaces.IDropdownItem>>(ref _selectedAssignees, value, "SelectedAssignees")) {
                    ProjectUserAssigneeIds = System.Linq.Enumerable.ToArray<System.Guid>(System.Linq.Enumerable.Select<LannoDor.Core.Interfaces.IDropdownItem, System.Guid>(_selectedAssignees, new System.Func<LannoDor.Core.Interfaces.IDropdownItem, System.Guid>((LannoDor.Core.Interfaces.IDropdownItem a) => a.Id)));
                    this.RaisePropertyChanged("ProjectUserAssigneeIds");
                }
            }
        }
        public System.Collections.ObjectModel.ObservableCollection<LannoDor.Core.Interfaces.IDropdownItem> SelectedDisciplines {
            get => _selectedDisciplines;
            set {
                // Mirrors SelectedAssignees: a new collection rebuilds DisciplineIds from the
                // items' Ids, and the auto-property's notification is raised here.
                if (this.SetProperty<System.Collections.ObjectModel.ObservableCollection<LannoDor.Core.Interfaces.IDropdownItem>>(ref _selectedDisciplines, value, "SelectedDisciplines")) {
                    DisciplineIds = System.Linq.Enumerable.ToArray<System.Guid>(System.Linq.Enumerable.Select<LannoDor.Core.Interfaces.IDropdownItem, System.Guid>(_selectedDisciplines, new System.Func<LannoDor.Core.Interfaces.IDropdownItem, System.Guid>((LannoDor.Core.Interfaces.IDropdownItem a) => a.Id)));
                    this.RaisePropertyChanged("DisciplineIds");
                }
            }
        }
        public LannoDor.Core.Interfaces.IDropdownItem SelectedRaisedBy {
            get => _selectedRaisedBy;
            set => this.SetProperty<LannoDor.Core.Interfaces.IDropdownItem>(ref _selectedRaisedBy, value, "SelectedRaisedBy");
        }
        public System.Collections.Generic.List<LannoDor.Client.Entities.DailyReport.ProjectUser> ProjectUserAssignees {
            get {
                // Returns null rather than an empty list when there is no selection collection or
                // ProjectUsers has no entries. HasAssignee and IsAssigneeCurrentUser both handle
                // that null.
                if (_selectedAssignees == null || LannoDor.Core.Extensions.LinqExtensions.None<LannoDor.Database.Entities.User>(ProjectUsers)) {
                    return null;
                }
                // Pairs every selected item with every project user and keeps pairs where the
                // user's UserProjectRelationId equals the item's Id. The result follows the order
                // of SelectedAssignees. A selected id that matches no project user contributes
                // nothing, and one matching two users contributes both. The list is rebuilt on
                // every read.
                return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(System.Linq.Enumerable.SelectMany((System.Collections.Generic.IEnumerable<LannoDor.Core.Interfaces.IDropdownItem>)SelectedAssignees, (LannoDor.Core.Interfaces.IDropdownItem assignee) => (System.Collections.Generic.IEnumerable<LannoDor.Database.Entities.User>)ProjectUsers, (LannoDor.Core.Interfaces.IDropdownItem assignee, LannoDor.Database.Entities.User user) => new { assignee, user }), a => a.user.UserProjectRelationId == a.assignee.Id), a => LannoDor.Core.Extensions.UserExtensions.ToProjectUser(a.user)));
            }
        }
        public System.Collections.ObjectModel.ObservableCollection<HistoryItemViewModel> History {
            get => _history;
            set => this.SetProperty<System.Collections.ObjectModel.ObservableCollection<HistoryItemViewModel>>(ref _history, value, "History");
        }
        public bool HasInvalidData {
            get => _hasInvalidData;
            set => this.SetProperty<bool>(ref _hasInvalidData, value, "HasInvalidData");
        }
        public LannoDor.Client.Entities.Workflow.WorkflowType WorkflowType {
            get;
            set;
        }
        public System.Guid[] ProjectUserAssigneeIds {
            get;
            set;
        }
        public System.Guid[] DisciplineIds {
            get;
            set;
        }
        public LannoDor.Database.Entities.User[] ProjectUsers {
            get;
            set;
        }
        public object WorkflowMenuButton {
            get;
            private set;
        }
        public System.Collections.ObjectModel.ObservableCollection<LannoDor.Core.Models.UserDropdownItem> Assignees {
            get;
            private set;
        }
        public System.Collections.ObjectModel.ObservableCollection<LannoDor.Core.Interfaces.IDropdownItem> Disciplines {
            get;
            private set;
        }
        public System.Collections.ObjectModel.ObservableCollection<LannoDor.Core.Models.UserDropdownItem> RaisedBys {
            get;
            private set;
        }
        public string Title {
            // With WorkflowNumber "AB-0007", a Name of "Pump check" gives "AB-0007 - Pump check";
            // a null or empty Name gives just "AB-0007".
            get => string.IsNullOrEmpty(Name) ? WorkflowNumber : string.Concat(WorkflowNumber, " - " + Name);
        }
        public bool HasPhotos {
            // Safe lets the check run on a null list. Init raises HasPhotos whenever the Photos
            // collection changes.
            get => System.Linq.Enumerable.Any<LannoDor.Core.Interfaces.IPhotoViewModel>(LannoDor.Client.IEnumerableExtensions.Safe<LannoDor.Core.Interfaces.IPhotoViewModel>(Photos));
        }
        public System.Collections.Generic.IEnumerable<System.Guid> DocumentIds {
            get {
                // Reads the entity's WorkflowDocument array, not the Documents view models. A null
                // array gives null, which is kept apart from an empty result. Duplicates collapse,
                // so two WorkflowDocuments pointing at the same DocumentId yield that id once.
                LannoDor.Client.Entities.Workflow.WorkflowDocument[] documents = _source?.Documents;
                if (documents == null) {
                    return null;
                }
                return LannoDor.Client.IEnumerableExtensions.Safe<System.Guid>(System.Linq.Enumerable.Distinct<System.Guid>(System.Linq.Enumerable.Select<LannoDor.Client.Entities.Workflow.WorkflowDocument, System.Guid>(LannoDor.Client.IEnumerableExtensions.Safe<LannoDor.Client.Entities.Workflow.WorkflowDocument>(documents), new System.Func<LannoDor.Client.Entities.Workflow.WorkflowDocument, System.Guid>((LannoDor.Client.Entities.Workflow.WorkflowDocument d) => d.DocumentId))));
            }
        }
        public bool HasDocuments {
            get => System.Linq.Enumerable.Any<LannoDor.Core.Interfaces.IDocumentViewModel>(LannoDor.Client.IEnumerableExtensions.Safe<LannoDor.Core.Interfaces.IDocumentViewModel>(Documents));
        }
        public bool HasFiles {
            get => System.Linq.Enumerable.Any<LannoDor.Core.Interfaces.IFileViewModel>(LannoDor.Client.IEnumerableExtensions.Safe<LannoDor.Core.Interfaces.IFileViewModel>(Files));
        }
        public bool IsAssigneeCurrentUser {
            // A null ProjectUserAssignees becomes an empty sequence through Safe and so gives
            // false. The match is on ProjectUser.UserId against the current user's id.
            get => System.Linq.Enumerable.Contains<System.Guid>(System.Linq.Enumerable.Select<LannoDor.Client.Entities.DailyReport.ProjectUser, System.Guid>(LannoDor.Client.IEnumerableExtensions.Safe<LannoDor.Client.Entities.DailyReport.ProjectUser>(ProjectUserAssignees), new System.Func<LannoDor.Client.Entities.DailyReport.ProjectUser, System.Guid>((LannoDor.Client.Entities.DailyReport.ProjectUser a) => a.UserId)), _currentUserId);
        }
        public string CreatedByFormatted {
            get => FormatCreatedBy();
        }
        public bool IsPastDueDate {
            // DateRequired is compared with the start of today in local time, so a date due today
            // is not yet past due. A null DateRequired makes the lifted comparison false. Closed
            // and void statuses are never past due.
            get => DateRequired < (System.DateTimeOffset)System.DateTime.Now.Date && !IsWorkflowStatusClosed;
        }
        public string DueDateHeader {
            get => FormatDueDateHeader();
        }
        public bool HasAssignee {
            // ProjectUserAssignees is rebuilt on each read, so this evaluates the cross join again
            // every time it is read.
            get => ProjectUserAssignees != null && System.Linq.Enumerable.Any<LannoDor.Client.Entities.DailyReport.ProjectUser>(ProjectUserAssignees);
        }
        public LannoDor.Client.Entities.Workflow.WorkflowStatus SelectedWorkflowStatus {
            // Maps the dropdown selection back to the entity's status by Id. It returns null when
            // nothing is selected or the Id is not in _source.Statuses.
            get => System.Linq.Enumerable.FirstOrDefault<LannoDor.Client.Entities.Workflow.WorkflowStatus>(LannoDor.Client.IEnumerableExtensions.Safe<LannoDor.Client.Entities.Workflow.WorkflowStatus>(_source.Statuses), new System.Func<LannoDor.Client.Entities.Workflow.WorkflowStatus, bool>((LannoDor.Client.Entities.Workflow.WorkflowStatus s) => object.Equals(s.Id, SelectedStatus?.Id)));
        }
        public LannoDor.Client.Entities.Workflow.WorkflowPriority SelectedWorkflowPriority {
            // Maps the dropdown selection back to the entity's priority by Id, with the same null
            // cases as SelectedWorkflowStatus.
            get => System.Linq.Enumerable.FirstOrDefault<LannoDor.Client.Entities.Workflow.WorkflowPriority>(LannoDor.Client.IEnumerableExtensions.Safe<LannoDor.Client.Entities.Workflow.WorkflowPriority>(_source.Priorities), new System.Func<LannoDor.Client.Entities.Workflow.WorkflowPriority, bool>((LannoDor.Client.Entities.Workflow.WorkflowPriority p) => object.Equals(p.Id, SelectedPriority?.Id)));
        }
        public System.Guid ProjectId {
            get => _source.ProjectId;
        }
        public bool CanDelete {
            // CanDelete and IsStarted are constant true. Init still raises both whenever Statuses
            // changes.
            get => true;
        }
        public bool IsStarted {
            get => true;
        }
        public bool IsWorkflowStatusClosed {
            get => IsStatusClosed();
        }
        public bool IsDateOpenedPending {
            // True while the status type is Open and no opened date is held. OnStatusChanged
            // reloads both dates from the service after a save, which can clear this flag.
            get => !DateOpened.HasValue && WorkflowStatusType == LannoDor.Client.Entities.Workflow.ProjectWorkflowStatusType.Open;
        }
        public bool IsDateClosedPending {
            // True while the status type is Closed and no closed date is held.
            get => !DateClosed.HasValue && WorkflowStatusType == LannoDor.Client.Entities.Workflow.ProjectWorkflowStatusType.Closed;
        }
        public bool CanAddComment {
            // CanEditGeneralComments is always true, so this reduces to CommentText having some
            // non-whitespace character.
            get => !string.IsNullOrWhiteSpace(CommentText) && CanEditGeneralComments;
        }
        public bool HasChanges {
            // Computed by InnerHasChanges on every read. It is not raised when the compared
            // properties change.
            get => InnerHasChanges();
        }
        public LannoDor.Client.Entities.Project Project {
            get;
            set;
        }
        public string TitleLabel {
            // Each label is looked up through TextProvider with a fixed key on every read; nothing
            // is cached.
            get => global::Extensions.IMvxTextProviderExtensions.GetText(TextProvider, "workflow_general_title");
        }
        public string NumberLabel {
            get => global::Extensions.IMvxTextProviderExtensions.GetText(TextProvider, "workflow_general_number");
        }
        public string ReferenceLabel {
            get => global::Extensions.IMvxTextProviderExtensions.GetText(TextProvider, "workflow_general_reference_number");
        }
        public string AssigneesLabel {
            get => global::Extensions.IMvxTextProviderExtensions.GetText(TextProvider, "workflow_general_assignees");
        }
        public string DateLabel {
            get => global::Extensions.IMvxTextProviderExtensions.GetText(TextProvider, "workflow_due_date");
        }
        public string StatusLabel {
            get => global::Extensions.IMvxTextProviderExtensions.GetText(TextProvider, "workflow_general_status");
        }
        public string TitlePlaceholder {
            get => global::Extensions.IMvxTextProviderExtensions.GetText(TextProvider, "workflow_general_title_placeholder");
        }
        public string ReferencePlaceholder {
            get => global::Extensions.IMvxTextProviderExtensions.GetText(TextProvider, "workflow_general_reference_number_placeholder");
        }
        public string RaisedByLabel {
            get => global::Extensions.IMvxTextProviderExtensions.GetText(TextProvider, "workflow_general_raised_by");
        }
        public string OpenedDateLabel {
            get => global::Extensions.IMvxTextProviderExtensions.GetText(TextProvider, "workflow_opened_date");
        }
        public string ClosedDateLabel {
            get => global::Extensions.IMvxTextProviderExtensions.GetText(TextProvider, "workflow_closed_date");
        }
        public string PriorityLabel {
            get => global::Extensions.IMvxTextProviderExtensions.GetText(TextProvider, "workflow_priority");
        }
        public System.Windows.Input.ICommand SelectDateCommand {
            get;
            set;
        }
        public System.Windows.Input.ICommand StatusChangedCommand {
            get;
            set;
        }
        public System.Windows.Input.ICommand ShowMenuCommand {
            get;
            private set;
        }
        public System.Windows.Input.ICommand OpenWorkflowCommand {
            get;
            private set;
        }
        public System.Windows.Input.ICommand ShareLinkCommand {
            get;
            private set;
        }
        public System.Windows.Input.ICommand ExportPdfCommand {
            get;
            private set;
        }
        public System.Windows.Input.ICommand PriorityChangedCommand {
            get;
            set;
        }
        /// <summary>
        /// Holds the Statuses collection subscription created in Init, and is disposed by
        /// Dispose(true).
        /// </summary>
        private readonly System.Reactive.Disposables.CompositeDisposable _subscriptions = new System.Reactive.Disposables.CompositeDisposable();
        /// <summary>
        /// These start as empty collections, so reads before initialization see no items instead of
        /// null.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<LannoDor.Core.Interfaces.IDropdownItem> _selectedAssignees = new System.Collections.ObjectModel.ObservableCollection<LannoDor.Core.Interfaces.IDropdownItem>();
        private System.Collections.ObjectModel.ObservableCollection<LannoDor.Core.Interfaces.IDropdownItem> _selectedDisciplines = new System.Collections.ObjectModel.ObservableCollection<LannoDor.Core.Interfaces.IDropdownItem>();
        private System.Collections.ObjectModel.ObservableCollection<HistoryItemViewModel> _history = new System.Collections.ObjectModel.ObservableCollection<HistoryItemViewModel>();
        /// <summary>
        /// Filled once by InitializeStatuses; Init watches its collection changes.
        /// </summary>
        public LannoDor.Core.Extensions.ObservableList<LannoDor.Core.Interfaces.IStatusDropdownItem> Statuses {
            get;
        } = new LannoDor.Core.Extensions.ObservableList<LannoDor.Core.Interfaces.IStatusDropdownItem>();
        /// <summary>
        /// Kept in newest-first order by InsertPhotos through InsertRangeSorted on CreatedOn.
        /// </summary>
        public LannoDor.Core.Extensions.ObservableList<LannoDor.Core.Interfaces.IPhotoViewModel> Photos {
            get;
        } = new LannoDor.Core.Extensions.ObservableList<LannoDor.Core.Interfaces.IPhotoViewModel>();
        public LannoDor.Core.Extensions.ObservableList<LannoDor.Core.Interfaces.IDocumentViewModel> Documents {
            get;
        } = new LannoDor.Core.Extensions.ObservableList<LannoDor.Core.Interfaces.IDocumentViewModel>();
        public LannoDor.Core.Extensions.ObservableList<LannoDor.Core.Interfaces.IFileViewModel> Files {
            get;
        } = new LannoDor.Core.Extensions.ObservableList<LannoDor.Core.Interfaces.IFileViewModel>();
        /// <summary>
        /// Filled once by InitializePriorities.
        /// </summary>
        public LannoDor.Core.Extensions.ObservableList<LannoDor.Core.Interfaces.IStatusDropdownItem> Priorities {
            get;
        } = new LannoDor.Core.Extensions.ObservableList<LannoDor.Core.Interfaces.IStatusDropdownItem>();
        public WorkflowViewModel(LannoDor.Client.Entities.Workflow.Workflow source, System.Guid currentUserId, LannoDor.Database.Entities.User[] projectUsers, LannoDor.Core.Interfaces.IWorkflowService workflowService, LannoDor.Core.Interfaces.IFeatureService featureService, LannoDor.Core.PlatformIntegrations.IAsyncAlert asyncAlert, LannoDor.Logging.ILoggerFactory loggerFactory, LannoDor.Client.Entities.Project project, LannoDor.Client.Entities.Discipline[] disciplines) {
            // Only source is checked for null. The exception carries no parameter name, and the
            // other dependencies are stored as given.
            _source = source ?? throw new System.ArgumentNullException();
            _workflowService = workflowService;
            _featureService = featureService;
            _asyncAlert = asyncAlert;
            _loggerFactory = loggerFactory;
            Project = project;
            _currentUserId = currentUserId;
            ProjectUsers = projectUsers;
            // Assignment order matters. WorkflowType is set before Number so the Number setter
            // formats with the prefix. ProjectUserAssigneeIds and DisciplineIds are set before the
            // Initialize calls that read them. WorkflowType is also set before InitializeStatuses
            // and InitializePriorities, which localize names for read-only types.
            Name = source.Name;
            Reference = source.Reference;
            DateRequired = source.DateRequired;
            // The stored dates are converted to the project's timezone, so Project must be
            // non-null whenever the entity carries either date.
            if (source.DateOpened.HasValue) {
                DateOpened = new System.Nullable<System.DateTimeOffset>(LannoDor.Core.Extensions.DateTimeExtensions.ToTimezone(source.DateOpened.Value, Project.Timezone));
            }
            if (source.DateClosed.HasValue) {
                DateClosed = new System.Nullable<System.DateTimeOffset>(LannoDor.Core.Extensions.DateTimeExtensions.ToTimezone(source.DateClosed.Value, Project.Timezone));
            }
            WorkflowType = source.WorkflowType;
            Number = source.Number;
            Description = source.Description;
            MoreInformation = source.MoreInformation;
            Resolution = source.Resolution;
            ProjectUserAssigneeIds = source.ProjectUserAssigneeIds;
            DisciplineIds = source.DisciplineIds;
            CostImpact = source.CostImpact;
            ScheduleImpact = source.ScheduleImpact;
            // Keeps users whose ProjectRole, cast to int, is 2 or more, sorted by FullName. The
            // same array feeds both the assignee and the raised-by lists. A null projectUsers
            // makes Where throw before the try block is reached.
            LannoDor.Database.Entities.User[] workflowUsers = System.Linq.Enumerable.ToArray<LannoDor.Database.Entities.User>(System.Linq.Enumerable.Where<LannoDor.Database.Entities.User>(projectUsers, new System.Func<LannoDor.Database.Entities.User, bool>((LannoDor.Database.Entities.User u) => (int)u.ProjectRole >= 2)).OrderBy<LannoDor.Database.Entities.User, string>(new System.Func<LannoDor.Database.Entities.User, string>((LannoDor.Database.Entities.User a) => a.FullName)));
            // A throw from any of these calls skips the remaining ones. For example, a failing
            // InitializeAssignees leaves Disciplines and RaisedBys unset, while the statuses and
            // priorities already built are kept.
            try {
                InitializeStatuses(source);
                InitializePriorities(source);
                InitializeAssignees(workflowUsers);
                InitializeDisciplines(disciplines);
                InitializeRaisedBys(workflowUsers);
            }
            catch (System.Exception ex) {
                // Construction carries on after a failure; HasInvalidData flags the partial state
                // and the error is logged.
                HasInvalidData = true;
                _loggerFactory.GetLogger<WorkflowViewModel>().Log(LannoDor.Logging.LogLevel.Error, ex, ex.Message, System.Array.Empty<object>());
            }
            // These lines run after the try block, so they are set even when a dropdown
            // initialization failed.
            CreatedBy = source.UserCreated;
            CreatedOn = source.DateCreated;
            // Comments are ordered by DateCreated descending. A null DateCreated counts as smaller
            // than any date under descending order, so such comments end up last. A null Comments
            // array gives an empty list through Safe.
            Comments = new LannoDor.Core.Extensions.ObservableList<LannoDor.Core.ViewModels.DailyReports.Entities.CommentViewModel>(System.Linq.Enumerable.Select<LannoDor.Client.Entities.Workflow.WorkflowComment, LannoDor.Core.ViewModels.DailyReports.Entities.CommentViewModel>(LannoDor.Client.IEnumerableExtensions.Safe<LannoDor.Client.Entities.Workflow.WorkflowComment>(source.Comments).OrderByDescending<LannoDor.Client.Entities.Workflow.WorkflowComment, System.Nullable<System.DateTimeOffset>>(new System.Func<LannoDor.Client.Entities.Workflow.WorkflowComment, System.Nullable<System.DateTimeOffset>>((LannoDor.Client.Entities.Workflow.WorkflowComment c) => c.DateCreated)), new System.Func<LannoDor.Client.Entities.Workflow.WorkflowComment, LannoDor.Core.ViewModels.DailyReports.Entities.CommentViewModel>((LannoDor.Client.Entities.Workflow.WorkflowComment c) => new LannoDor.Core.ViewModels.DailyReports.Entities.CommentViewModel(c, currentUserId))));
            // Init must run after InitializeStatuses has filled Statuses, so its subscription sees
            // only later changes.
            Init();
            // Needed when the entity's Number is 0: the Number setter then reports no change and
            // WorkflowNumber would stay null. Example: a Prefix of "AB" with Number 0 gives
            // "AB-0000".
            UpdateWorkflowNumber();
            // Runs outside the try block and reads WorkflowType.IsReadOnly for each entry, so a
            // non-null History requires a non-null WorkflowType.
            InitializeHistory(source);
        }
        protected override void InitCommands() {
            // The base setup runs first. CommandFactory is used here because the commands are
            // created in this override rather than in the constructor.
            base.InitCommands();
            ShowMenuCommand = CommandFactory.CreateCommand<object>(new System.Action<object>(ShowMenu));
            ShowPinMenuCommand = CommandFactory.CreateCommand<object>(new System.Action<object>(ShowPinMenu));
            OpenWorkflowCommand = CommandFactory.CreateCommand(new System.Action(OpenWorkflowDetail));
            // CanAddComment is the can-execute check. The CommentText setter calls
            // RaiseCanExecuteChanged so the button follows the text.
            AddCommentCommand = CommandFactory.CreateAsyncCommand(new System.Func<System.Threading.Tasks.Task>(AddComment), new System.Func<bool>(() => CanAddComment));
            StatusChangedCommand = CommandFactory.CreateAsyncCommand<LannoDor.Core.Interfaces.IStatusDropdownItem>(new System.Func<LannoDor.Core.Interfaces.IStatusDropdownItem, System.Threading.Tasks.Task>(OnStatusChanged));
            PriorityChangedCommand = CommandFactory.CreateAsyncCommand<LannoDor.Core.Interfaces.IStatusDropdownItem>(new System.Func<LannoDor.Core.Interfaces.IStatusDropdownItem, System.Threading.Tasks.Task>(OnPriorityChanged));
            ShareLinkCommand = CommandFactory.CreateAsyncCommand<object>(new System.Func<object, System.Threading.Tasks.Task>(ShareWorkflow));
            ExportPdfCommand = CommandFactory.CreateAsyncCommand(new System.Func<System.Threading.Tasks.Task>(ExportPdf));
        }
        private void Init() {
            // Turns Statuses.CollectionChanged into an observable. Each change raises IsStarted
            // and CanDelete, and the subscription is added to _subscriptions so Dispose detaches
            // the handler.
            LannoDor.Core.Extensions.ObservableExtensions.DisposeWith(System.ObservableExtensions.Subscribe<System.Reactive.EventPattern<System.Collections.Specialized.NotifyCollectionChangedEventArgs>>(System.Reactive.Linq.Observable.FromEventPattern<System.Collections.Specialized.NotifyCollectionChangedEventHandler, System.Collections.Specialized.NotifyCollectionChangedEventArgs>(new System.Action<System.Collections.Specialized.NotifyCollectionChangedEventHandler>((System.Collections.Specialized.NotifyCollectionChangedEventHandler h) => Statuses.CollectionChanged += h), new System.Action<System.Collections.Specialized.NotifyCollectionChangedEventHandler>((System.Collections.Specialized.NotifyCollectionChangedEventHandler h) => Statuses.CollectionChanged -= h)), new System.Action<System.Reactive.EventPattern<System.Collections.Specialized.NotifyCollectionChangedEventArgs>>((System.Reactive.EventPattern<System.Collections.Specialized.NotifyCollectionChangedEventArgs> _) => {
                this.RaisePropertyChanged("IsStarted");
                this.RaisePropertyChanged("CanDelete");
            } )), _subscriptions);
            // Each change to Photos raises HasPhotos. The handler is attached through the add
            // action passed to FromEventPattern when Subscribe runs.
            System.ObservableExtensions.Subscribe<System.Reactive.EventPattern<System.Collections.Specialized.NotifyCollectionChangedEventArgs>>(System.Reactive.Linq.Observable.FromEventPattern<System.Collections.Specialized.NotifyCollectionChangedEventHandler, System.Collections.Specialized.NotifyCollectionChangedEventArgs>(new System.Action<System.Collections.Specialized.NotifyCollectionChangedEventHandler>((System.Collections.Specialized.NotifyCollectionChangedEventHandler h) => Photos.CollectionChanged += h), new System.Action<System.Collections.Specialized.NotifyCollectionChangedEventHandler>((System.Collections.Specialized.NotifyCollectionChangedEventHandler h) => Photos.CollectionChanged -= h)), new System.Action<System.Reactive.EventPattern<System.Collections.Specialized.NotifyCollectionChangedEventArgs>>((System.Reactive.EventPattern<System.Collections.Specialized.NotifyCollectionChangedEventArgs> _) => {
                this.RaisePropertyChanged("HasPhotos");
            } ));
            // Each change to Documents raises HasDocuments.
            System.ObservableExtensions.Subscribe<System.Reactive.EventPattern<System.Collections.Specialized.NotifyCollectionChangedEventArgs>>(System.Reactive.Linq.Observable.FromEventPattern<System.Collections.Specialized.NotifyCollectionChangedEventHandler, System.Collections.Specialized.NotifyCollectionChangedEventArgs>(new System.Action<System.Collections.Specialized.NotifyCollectionChangedEventHandler>((System.Collections.Specialized.NotifyCollectionChangedEventHandler h) => Documents.CollectionChanged += h), new System.Action<System.Collections.Specialized.NotifyCollectionChangedEventHandler>((System.Collections.Specialized.NotifyCollectionChangedEventHandler h) => Documents.CollectionChanged -= h)), new System.Action<System.Reactive.EventPattern<System.Collections.Specialized.NotifyCollectionChangedEventArgs>>((System.Reactive.EventPattern<System.Collections.Specialized.NotifyCollectionChangedEventArgs> _) => {
                this.RaisePropertyChanged("HasDocuments");
            } ));
            // Each change to Files raises HasFiles.
            System.ObservableExtensions.Subscribe<System.Reactive.EventPattern<System.Collections.Specialized.NotifyCollectionChangedEventArgs>>(System.Reactive.Linq.Observable.FromEventPattern<System.Collections.Specialized.NotifyCollectionChangedEventHandler, System.Collections.Specialized.NotifyCollectionChangedEventArgs>(new System.Action<System.Collections.Specialized.NotifyCollectionChangedEventHandler>((System.Collections.Specialized.NotifyCollectionChangedEventHandler h) => Files.CollectionChanged += h), new System.Action<System.Collections.Specialized.NotifyCollectionChangedEventHandler>((System.Collections.Specialized.NotifyCollectionChangedEventHandler h) => Files.CollectionChanged -= h)), new System.Action<System.Reactive.EventPattern<System.Collections.Specialized.NotifyCollectionChangedEventArgs>>((System.Reactive.EventPattern<System.Collections.Specialized.NotifyCollectionChangedEventArgs> _) => {
                this.RaisePropertyChanged("HasFiles");
            } ));
        }
        private void InitializeAssignees(LannoDor.Database.Entities.User[] workflowProjectUsers) {
            // Builds one item per eligible user, marked Selected when the user's
            // UserProjectRelationId is among ProjectUserAssigneeIds. Safe lets a null id array
            // mean that nothing is selected.
            System.Collections.Generic.List<LannoDor.Core.Models.UserDropdownItem> assigneeItems = System.Linq.Enumerable.ToList<LannoDor.Core.Models.UserDropdownItem>(System.Linq.Enumerable.Select<LannoDor.Database.Entities.User, LannoDor.Core.Models.UserDropdownItem>(workflowProjectUsers, new System.Func<LannoDor.Database.Entities.User, LannoDor.Core.Models.UserDropdownItem>((LannoDor.Database.Entities.User u) => CreateUserDropDownItem(u, System.Linq.Enumerable.Contains<System.Guid>(LannoDor.Client.IEnumerableExtensions.Safe<System.Guid>(ProjectUserAssigneeIds), u.UserProjectRelationId)))));
            Assignees = new System.Collections.ObjectModel.ObservableCollection<LannoDor.Core.Models.UserDropdownItem>(assigneeItems);
            // The selected items are new instances, separate from the items in Assignees, built by
            // looking up each id among the eligible users. An id with no eligible match yields a
            // null item from CreateUserDropDownItem.
            System.Collections.Generic.IEnumerable<LannoDor.Core.Models.UserDropdownItem> selectedItems = System.Linq.Enumerable.Select<System.Guid, LannoDor.Core.Models.UserDropdownItem>(LannoDor.Client.IEnumerableExtensions.Safe<System.Guid>(ProjectUserAssigneeIds), new System.Func<System.Guid, LannoDor.Core.Models.UserDropdownItem>((System.Guid assigneeId) => CreateUserDropDownItem(System.Linq.Enumerable.FirstOrDefault<LannoDor.Database.Entities.User>(LannoDor.Client.IEnumerableExtensions.Safe<LannoDor.Database.Entities.User>(workflowProjectUsers), new System.Func<LannoDor.Database.Entities.User, bool>((LannoDor.Database.Entities.User u) => u.UserProjectRelationId == assigneeId)), true)));
            // Ordered by Name; ordering reads Name from each item, so a null item throws here and
            // the constructor's catch sets HasInvalidData. Assigning through the setter rebuilds
            // ProjectUserAssigneeIds from the items that remain.
            SelectedAssignees = new System.Collections.ObjectModel.ObservableCollection<LannoDor.Core.Interfaces.IDropdownItem>(selectedItems != null ? System.Linq.Enumerable.OrderBy<LannoDor.Core.Models.UserDropdownItem, string>(selectedItems, new System.Func<LannoDor.Core.Models.UserDropdownItem, string>((LannoDor.Core.Models.UserDropdownItem a) => a.Name)) : null);
        }
        private void InitializeDisciplines(LannoDor.Client.Entities.Discipline[] disciplines) {
            // Disciplines are shown in ascending Order. Each is marked Selected when its Id is in
            // DisciplineIds, and a null disciplines array gives an empty list.
            LannoDor.Core.Models.OrderedDropDownItem[] disciplineItems = System.Linq.Enumerable.ToArray<LannoDor.Core.Models.OrderedDropDownItem>(System.Linq.Enumerable.Select<LannoDor.Client.Entities.Discipline, LannoDor.Core.Models.OrderedDropDownItem>(LannoDor.Client.IEnumerableExtensions.Safe<LannoDor.Client.Entities.Discipline>(disciplines).OrderBy<LannoDor.Client.Entities.Discipline, int>(new System.Func<LannoDor.Client.Entities.Discipline, int>((LannoDor.Client.Entities.Discipline d) => d.Order)), new System.Func<LannoDor.Client.Entities.Discipline, LannoDor.Core.Models.OrderedDropDownItem>((LannoDor.Client.Entities.Discipline d) => CreateDropDownItem(d, System.Linq.Enumerable.Contains<System.Guid>(LannoDor.Client.IEnumerableExtensions.Safe<System.Guid>(DisciplineIds), d.Id)))));
            Disciplines = new System.Collections.ObjectModel.ObservableCollection<LannoDor.Core.Interfaces.IDropdownItem>(disciplineItems);
            // Builds fresh selected items from DisciplineIds by looking each id up in disciplines;
            // an unknown id gives a null item.
            System.Collections.Generic.IEnumerable<LannoDor.Core.Models.OrderedDropDownItem> selectedItems = System.Linq.Enumerable.Select<System.Guid, LannoDor.Core.Models.OrderedDropDownItem>(LannoDor.Client.IEnumerableExtensions.Safe<System.Guid>(DisciplineIds), new System.Func<System.Guid, LannoDor.Core.Models.OrderedDropDownItem>((System.Guid disciplineId) => CreateDropDownItem(System.Linq.Enumerable.FirstOrDefault<LannoDor.Client.Entities.Discipline>(LannoDor.Client.IEnumerableExtensions.Safe<LannoDor.Client.Entities.Discipline>(disciplines), new System.Func<LannoDor.Client.Entities.Discipline, bool>((LannoDor.Client.Entities.Discipline u) => u.Id == disciplineId)), true)));
            // The selection is ordered by Order to match the full list, and assigning it through
            // the setter rebuilds DisciplineIds.
            SelectedDisciplines = new System.Collections.ObjectModel.ObservableCollection<LannoDor.Core.Interfaces.IDropdownItem>(selectedItems.OrderBy<LannoDor.Core.Models.OrderedDropDownItem, int>(new System.Func<LannoDor.Core.Models.OrderedDropDownItem, int>((LannoDor.Core.Models.OrderedDropDownItem a) => a.Order)));
        }
        private void InitializeRaisedBys(LannoDor.Database.Entities.User[] workflowProjectUsers) {
            // Every eligible user appears unselected at first; the raiser is marked below.
            System.Collections.Generic.List<LannoDor.Core.Models.UserDropdownItem> raisedByItems = System.Linq.Enumerable.ToList<LannoDor.Core.Models.UserDropdownItem>(System.Linq.Enumerable.Select<LannoDor.Database.Entities.User, LannoDor.Core.Models.UserDropdownItem>(workflowProjectUsers, new System.Func<LannoDor.Database.Entities.User, LannoDor.Core.Models.UserDropdownItem>((LannoDor.Database.Entities.User u) => CreateUserDropDownItem(u, false))));
            RaisedBys = new System.Collections.ObjectModel.ObservableCollection<LannoDor.Core.Models.UserDropdownItem>(raisedByItems);
            // Looks up the entity's raiser by project relation id among eligible users only. A
            // raiser whose role was filtered out in the constructor is not found.
            LannoDor.Database.Entities.User selectedRaisedBy = System.Linq.Enumerable.FirstOrDefault<LannoDor.Database.Entities.User>(workflowProjectUsers, new System.Func<LannoDor.Database.Entities.User, bool>((LannoDor.Database.Entities.User u) => u.UserProjectRelationId == _source.ProjectUserRaisedById));
            // Reuses the matching instance from RaisedBys, so SelectedRaisedBy is the same object
            // the list holds and the dropdown can show it as current.
            LannoDor.Core.Models.UserDropdownItem selectedItem = selectedRaisedBy == null ? null : System.Linq.Enumerable.FirstOrDefault<LannoDor.Core.Models.UserDropdownItem>(RaisedBys, new System.Func<LannoDor.Core.Models.UserDropdownItem, bool>((LannoDor.Core.Models.UserDropdownItem r) => r.Id == selectedRaisedBy.UserProjectRelationId));
            if (selectedItem != null) {
                selectedItem.Selected = true;
            }
            // When no eligible user matched, selectedRaisedBy is null, CreateUserDropDownItem
            // returns null, and SelectedRaisedBy stays null.
            SelectedRaisedBy = selectedItem ?? CreateUserDropDownItem(selectedRaisedBy, true);
        }
        private void InitializeStatuses(LannoDor.Client.Entities.Workflow.Workflow source) {
            // Statuses are sorted by Order. For read-only workflow types the name becomes a
            // localization key: "In Progress" turns into "workflow_status_in_progress". Otherwise
            // the stored name is shown as it is. Every item starts unselected.
            LannoDor.Core.Models.StatusDropdownItem[] statusItems = System.Linq.Enumerable.ToArray<LannoDor.Core.Models.StatusDropdownItem>(System.Linq.Enumerable.Select<LannoDor.Client.Entities.Workflow.WorkflowStatus, LannoDor.Core.Models.StatusDropdownItem>(LannoDor.Client.IEnumerableExtensions.Safe<LannoDor.Client.Entities.Workflow.WorkflowStatus>(source.Statuses).OrderBy<LannoDor.Client.Entities.Workflow.WorkflowStatus, int>(new System.Func<LannoDor.Client.Entities.Workflow.WorkflowStatus, int>((LannoDor.Client.Entities.Workflow.WorkflowStatus s) => s.Order)), new System.Func<LannoDor.Client.Entities.Workflow.WorkflowStatus, LannoDor.Core.Models.StatusDropdownItem>((LannoDor.Client.Entities.Workflow.WorkflowStatus rs) => new LannoDor.Core.Models.StatusDropdownItem(){Id = rs.Id, Name = WorkflowType != null && WorkflowType.IsReadOnly ? Localize("workflow_status_" + rs.Name.ToLower().Replace(" ", "_")) : rs.Name, Color = rs.Color, BorderColor = rs.BorderColor, Selected = false})));
            Statuses.AddRange(statusItems);
            // Picks the entity's current status. When its id is missing or unknown, the first
            // status by Order is used, and with no statuses at all the selection is null.
            SelectedStatus = System.Linq.Enumerable.FirstOrDefault<LannoDor.Core.Models.StatusDropdownItem>(statusItems, new System.Func<LannoDor.Core.Models.StatusDropdownItem, bool>((LannoDor.Core.Models.StatusDropdownItem s) => s.Id == source.ProjectWorkflowStatusId)) ?? System.Linq.Enumerable.FirstOrDefault<LannoDor.Core.Models.StatusDropdownItem>(statusItems);
            // Seeds the revert target used by OnStatusChanged with the starting selection.
            PreviousStatus = SelectedStatus;
            if (SelectedStatus != null) {
                SelectedStatus.Selected = true;
            }
            if (SelectedWorkflowStatus != null) {
                // Copies the matched status's type so the pending-date flags are right from the
                // start. An empty status list leaves the default type.
                WorkflowStatusType = SelectedWorkflowStatus.Type;
            }
        }
        private void InitializeHistory(LannoDor.Client.Entities.Workflow.Workflow source) {
            // A null History leaves History as the empty collection set at field initialization.
            if (source.History == null) {
                return;
            }
            System.Collections.ObjectModel.ObservableCollection<HistoryItemViewModel> historyItems = new System.Collections.ObjectModel.ObservableCollection<HistoryItemViewModel>();
            foreach (LannoDor.Client.Entities.Workflow.History.WorkflowHistory historyEntry in source.History) {
                // Each entry gets the entity's full status list, and the read-only flag from
                // WorkflowType, which must be non-null here.
                historyItems.Add(new HistoryItemViewModel(historyEntry, WorkflowType.IsReadOnly, source.Statuses));
            }
            // The items are ordered newest first by Date and assigned through the setter so
            // bindings are notified.
            History = new System.Collections.ObjectModel.ObservableCollection<HistoryItemViewModel>(historyItems.OrderByDescending<HistoryItemViewModel, System.DateTimeOffset>(new System.Func<HistoryItemViewModel, System.DateTimeOffset>((HistoryItemViewModel h) => h.Date)));
        }
        private void InitializePriorities(LannoDor.Client.Entities.Workflow.Workflow source) {
            // Built like the statuses: sorted by Order, named through a "workflow_priority_" key
            // for read-only types (so "Very High" becomes "workflow_priority_very_high"), and
            // starting unselected.
            LannoDor.Core.Models.StatusDropdownItem[] priorityItems = System.Linq.Enumerable.ToArray<LannoDor.Core.Models.StatusDropdownItem>(System.Linq.Enumerable.Select<LannoDor.Client.Entities.Workflow.WorkflowPriority, LannoDor.Core.Models.StatusDropdownItem>(LannoDor.Client.IEnumerableExtensions.Safe<LannoDor.Client.Entities.Workflow.WorkflowPriority>(source.Priorities).OrderBy<LannoDor.Client.Entities.Workflow.WorkflowPriority, int>(new System.Func<LannoDor.Client.Entities.Workflow.WorkflowPriority, int>((LannoDor.Client.Entities.Workflow.WorkflowPriority s) => s.Order)), new System.Func<LannoDor.Client.Entities.Workflow.WorkflowPriority, LannoDor.Core.Models.StatusDropdownItem>((LannoDor.Client.Entities.Workflow.WorkflowPriority rs) => new LannoDor.Core.Models.StatusDropdownItem(){Id = rs.Id, Name = WorkflowType != null && WorkflowType.IsReadOnly ? Localize("workflow_priority_" + rs.Name.ToLower().Replace(" ", "_")) : rs.Name, Color = rs.Color, BorderColor = rs.BorderColor, Selected = false})));
            Priorities.AddRange(priorityItems);
            // Falls back to the first priority when the entity's priority id matches none, and to
            // null when there are no priorities.
            SelectedPriority = System.Linq.Enumerable.FirstOrDefault<LannoDor.Core.Models.StatusDropdownItem>(priorityItems, new System.Func<LannoDor.Core.Models.StatusDropdownItem, bool>((LannoDor.Core.Models.StatusDropdownItem s) => s.Id == source.ProjectWorkflowPriorityId)) ?? System.Linq.Enumerable.FirstOrDefault<LannoDor.Core.Models.StatusDropdownItem>(priorityItems);
            if (SelectedPriority != null) {
                SelectedPriority.Selected = true;
            }
        }
        public void InitializePhotos(LannoDor.Core.Services.Entities.StorageInfo storageInfo, LannoDor.Database.Entities.User[] usersInProject) {
            // Passes initializing as true, so the entity's Photos array is not appended to itself.
            InsertPhotos(storageInfo, usersInProject, _source.Photos, true);
        }
        public WorkflowPhotoViewModel[] InsertPhotos(LannoDor.Core.Services.Entities.StorageInfo storageInfo, LannoDor.Database.Entities.User[] usersInProject, LannoDor.Client.Entities.Workflow.WorkflowPhoto[] photos, bool initializing = false) {
            // The author name comes from the user whose UserId equals UserCreatedId, with
            // FirstOrFormerUser supplying a fallback when none matches. A null photos array gives
            // no view models, and the result is sorted newest first.
            WorkflowPhotoViewModel[] photoVms = System.Linq.Enumerable.ToArray<WorkflowPhotoViewModel>(System.Linq.Enumerable.Select<LannoDor.Client.Entities.Workflow.WorkflowPhoto, WorkflowPhotoViewModel>(LannoDor.Client.IEnumerableExtensions.Safe<LannoDor.Client.Entities.Workflow.WorkflowPhoto>(photos), new System.Func<LannoDor.Client.Entities.Workflow.WorkflowPhoto, WorkflowPhotoViewModel>((LannoDor.Client.Entities.Workflow.WorkflowPhoto photo) => new WorkflowPhotoViewModel(photo, storageInfo, true, LannoDor.Core.Extensions.UserExtensions.FirstOrFormerUser<LannoDor.Database.Entities.User>(LannoDor.Client.IEnumerableExtensions.Safe<LannoDor.Database.Entities.User>(usersInProject), new System.Func<LannoDor.Database.Entities.User, bool>((LannoDor.Database.Entities.User x) => x.UserId == photo.UserCreatedId), photo.UserCreatedId)?.FullName, true))).OrderByDescending<WorkflowPhotoViewModel, System.DateTimeOffset>(new System.Func<WorkflowPhotoViewModel, System.DateTimeOffset>((WorkflowPhotoViewModel p) => p.CreatedOn)));
            // With nothing to add, an empty array is returned and neither Photos nor the entity is
            // touched.
            if (LannoDor.Core.Extensions.LinqExtensions.None<WorkflowPhotoViewModel>(photoVms)) {
                return System.Array.Empty<WorkflowPhotoViewModel>();
            }
            // Ids of the built view models that are not yet in Photos. Photos already shown are
            // skipped, so calling this again with the same items adds nothing to the list.
            System.Collections.Generic.IEnumerable<System.Guid> newPhotoIds = System.Linq.Enumerable.Except<System.Guid>(System.Linq.Enumerable.Select<WorkflowPhotoViewModel, System.Guid>(photoVms, new System.Func<WorkflowPhotoViewModel, System.Guid>((WorkflowPhotoViewModel p) => p.Id)), System.Linq.Enumerable.Select<LannoDor.Core.Interfaces.IPhotoViewModel, System.Guid>(Photos, new System.Func<LannoDor.Core.Interfaces.IPhotoViewModel, System.Guid>((LannoDor.Core.Interfaces.IPhotoViewModel p) => p.Id)));
            // Recovers the new view models by pairing each new id with every built view model and
            // keeping those with equal Id. The result follows newPhotoIds' order, and
            // InsertRangeSorted places the items by date.
            System.Collections.Generic.List<WorkflowPhotoViewModel> newPhotos = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(System.Linq.Enumerable.SelectMany(newPhotoIds, (System.Guid id) => (System.Collections.Generic.IEnumerable<WorkflowPhotoViewModel>)photoVms, (System.Guid id, WorkflowPhotoViewModel photo) => new { id, photo }), a => a.photo.Id == a.id), a => a.photo));
            // Places the new items by CreatedOn so Photos stays newest first.
            LannoDor.Core.Extensions.IListExtensions.InsertRangeSorted<LannoDor.Core.Interfaces.IPhotoViewModel, System.DateTimeOffset>(Photos, newPhotos, new System.Func<LannoDor.Core.Interfaces.IPhotoViewModel, System.DateTimeOffset>((LannoDor.Core.Interfaces.IPhotoViewModel p) => p.CreatedOn), true);
            if (!initializing) {
                // Outside initialization, every passed photo is appended to the entity's array, so
                // ToWorkflow and later saves carry them.
                System.Collections.Generic.IEnumerable<LannoDor.Client.Entities.Workflow.WorkflowPhoto> allPhotos = System.Linq.Enumerable.Concat<LannoDor.Client.Entities.Workflow.WorkflowPhoto>(_source.Photos, photos);
                _source.Photos = System.Linq.Enumerable.ToArray<LannoDor.Client.Entities.Workflow.WorkflowPhoto>(allPhotos);
            }
            // Returns all built view models, including those already present in Photos, not only
            // the ones inserted.
            return photoVms;
        }
        public void DeletePhoto(WorkflowPhotoViewModel photo) {
            // Removes the view model from Photos and the entry with the same Id from the entity's
            // array.
            Photos.Remove(photo);
            _source.Photos = System.Linq.Enumerable.ToArray<LannoDor.Client.Entities.Workflow.WorkflowPhoto>(System.Linq.Enumerable.Where<LannoDor.Client.Entities.Workflow.WorkflowPhoto>(_source.Photos, new System.Func<LannoDor.Client.Entities.Workflow.WorkflowPhoto, bool>((LannoDor.Client.Entities.Workflow.WorkflowPhoto p) => p.Id != photo.Id)));
        }
        public void RefreshPhoto(System.Guid photoId, string imageCachePath) {
            // Does nothing when no photo with that id is shown.
            System.Linq.Enumerable.FirstOrDefault<LannoDor.Core.Interfaces.IPhotoViewModel>(LannoDor.Client.IEnumerableExtensions.Safe<LannoDor.Core.Interfaces.IPhotoViewModel>(Photos), new System.Func<LannoDor.Core.Interfaces.IPhotoViewModel, bool>((LannoDor.Core.Interfaces.IPhotoViewModel p) => p.Id == photoId))?.RefreshLocalImage(imageCachePath);
        }
        public void InitializeDocuments(LannoDor.Core.Services.Entities.StorageInfo storageInfo, LannoDor.Database.Entities.User[] usersInProject, System.Collections.Generic.Dictionary<System.Guid, LannoDor.Client.Entities.Document> documents, bool isWorkflowPinsEnabled = false) {
            // Attaches each fetched Document to the workflow document with the same DocumentId
            // before view models are built, so they see LinkedDocument. Keys with no matching
            // workflow document are ignored, and a null dictionary attaches nothing.
            foreach (System.Collections.Generic.KeyValuePair<System.Guid, LannoDor.Client.Entities.Document> kvp in LannoDor.Client.IEnumerableExtensions.Safe<System.Collections.Generic.KeyValuePair<System.Guid, LannoDor.Client.Entities.Document>>(documents)) {
                LannoDor.Client.Entities.Workflow.WorkflowDocument workflowDocument = System.Linq.Enumerable.FirstOrDefault<LannoDor.Client.Entities.Workflow.WorkflowDocument>(LannoDor.Client.IEnumerableExtensions.Safe<LannoDor.Client.Entities.Workflow.WorkflowDocument>(_source.Documents), new System.Func<LannoDor.Client.Entities.Workflow.WorkflowDocument, bool>((LannoDor.Client.Entities.Workflow.WorkflowDocument d) => d.DocumentId == kvp.Key));
                if (workflowDocument != null) {
                    workflowDocument.LinkedDocument = kvp.Value;
                }
            }
            // Passes initializing as true, so the entity's Documents array is not appended to
            // itself.
            InsertDocuments(storageInfo, usersInProject, _source.Documents, true, isWorkflowPinsEnabled);
        }
        public WorkflowDocumentViewModel[] InsertDocuments(LannoDor.Core.Services.Entities.StorageInfo storageInfo, LannoDor.Database.Entities.User[] usersInProject, LannoDor.Client.Entities.Workflow.WorkflowDocument[] documents, bool initializing = false, bool isWorkflowPinsEnabled = false) {
            // Every view model gets the same pins flag, and the list is sorted newest first by
            // CreatedOn.
            WorkflowDocumentViewModel[] documentVms = System.Linq.Enumerable.ToArray<WorkflowDocumentViewModel>(System.Linq.Enumerable.Select<LannoDor.Client.Entities.Workflow.WorkflowDocument, WorkflowDocumentViewModel>(LannoDor.Client.IEnumerableExtensions.Safe<LannoDor.Client.Entities.Workflow.WorkflowDocument>(documents), new System.Func<LannoDor.Client.Entities.Workflow.WorkflowDocument, WorkflowDocumentViewModel>((LannoDor.Client.Entities.Workflow.WorkflowDocument document) => new WorkflowDocumentViewModel(document, storageInfo, true) { IsWorkflowPinsEnabled = isWorkflowPinsEnabled })).OrderByDescending<WorkflowDocumentViewModel, System.DateTimeOffset>(new System.Func<WorkflowDocumentViewModel, System.DateTimeOffset>((WorkflowDocumentViewModel p) => p.CreatedOn)));
            if (LannoDor.Core.Extensions.LinqExtensions.None<WorkflowDocumentViewModel>(documentVms)) {
                return System.Array.Empty<WorkflowDocumentViewModel>();
            }
            // Same id-difference approach as InsertPhotos: documents already in Documents are
            // skipped, so repeated calls with the same items add nothing to the list.
            System.Collections.Generic.IEnumerable<System.Guid> newDocumentIds = System.Linq.Enumerable.Except<System.Guid>(System.Linq.Enumerable.Select<WorkflowDocumentViewModel, System.Guid>(documentVms, new System.Func<WorkflowDocumentViewModel, System.Guid>((WorkflowDocumentViewModel p) => p.Id)), System.Linq.Enumerable.Select<LannoDor.Core.Interfaces.IDocumentViewModel, System.Guid>(Documents, new System.Func<LannoDor.Core.Interfaces.IDocumentViewModel, System.Guid>((LannoDor.Core.Interfaces.IDocumentViewModel p) => p.Id)));
            System.Collections.Generic.List<WorkflowDocumentViewModel> newDocuments = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(System.Linq.Enumerable.SelectMany(newDocumentIds, (System.Guid id) => (System.Collections.Generic.IEnumerable<WorkflowDocumentViewModel>)documentVms, (System.Guid id, WorkflowDocumentViewModel document) => new { id, document }), a => a.document.Id == a.id), a => a.document));
            LannoDor.Core.Extensions.IListExtensions.InsertRangeSorted<LannoDor.Core.Interfaces.IDocumentViewModel, System.DateTimeOffset>(this.Documents, newDocuments, new System.Func<LannoDor.Core.Interfaces.IDocumentViewModel, System.DateTimeOffset>((LannoDor.Core.Interfaces.IDocumentViewModel p) => p.CreatedOn), true);
            if (!initializing) {
                // Outside initialization, the passed documents are appended to the entity's array
                // so later saves include them.
                System.Collections.Generic.IEnumerable<LannoDor.Client.Entities.Workflow.WorkflowDocument> allDocuments = System.Linq.Enumerable.Concat<LannoDor.Client.Entities.Workflow.WorkflowDocument>(_source.Documents, documents);
                _source.Documents = System.Linq.Enumerable.ToArray<LannoDor.Client.Entities.Workflow.WorkflowDocument>(allDocuments);
            }
            return documentVms;
        }
        public void DeleteDocument(WorkflowDocumentViewModel document) {
            // Removes the view model from Documents and the entry with the same Id from the
            // entity's array.
            Documents.Remove(document);
            _source.Documents = System.Linq.Enumerable.ToArray<LannoDor.Client.Entities.Workflow.WorkflowDocument>(System.Linq.Enumerable.Where<LannoDor.Client.Entities.Workflow.WorkflowDocument>(_source.Documents, new System.Func<LannoDor.Client.Entities.Workflow.WorkflowDocument, bool>((LannoDor.Client.Entities.Workflow.WorkflowDocument d) => d.Id != document.Id)));
        }
        public void RefreshDocument(LannoDor.Core.Interfaces.IDocumentViewModel newDocument) {
            // Only newDocument's Id is used. The shown view model with that Id re-raises all its
            // properties, and nothing happens when none matches.
            System.Linq.Enumerable.FirstOrDefault<LannoDor.Core.Interfaces.IDocumentViewModel>(LannoDor.Client.IEnumerableExtensions.Safe<LannoDor.Core.Interfaces.IDocumentViewModel>(Documents), new System.Func<LannoDor.Core.Interfaces.IDocumentViewModel, bool>((LannoDor.Core.Interfaces.IDocumentViewModel p) => p.Id == newDocument.Id))?.RaiseAllPropertiesChanged();
        }
        public void InitializeFiles(LannoDor.Core.Services.Entities.StorageInfo storageInfo, LannoDor.Database.Entities.User[] usersInProject) {
            // Unlike photos and documents, files are replaced as a whole rather than merged.
            // initializing as true keeps the entity's array as it is.
            ReplaceFiles(storageInfo, _source.Files, true);
        }
        public void ReplaceFiles(LannoDor.Core.Services.Entities.StorageInfo storageInfo, LannoDor.Client.Entities.Workflow.WorkflowFile[] files, bool initializing = false) {
            // Each file view model gets ProjectUsers, and the list is sorted newest first.
            // ReplaceAll swaps the whole contents, so files missing from the new array disappear
            // from the list.
            WorkflowFileViewModel[] fileVms = System.Linq.Enumerable.ToArray<WorkflowFileViewModel>(System.Linq.Enumerable.Select<LannoDor.Client.Entities.Workflow.WorkflowFile, WorkflowFileViewModel>(LannoDor.Client.IEnumerableExtensions.Safe<LannoDor.Client.Entities.Workflow.WorkflowFile>(files), new System.Func<LannoDor.Client.Entities.Workflow.WorkflowFile, WorkflowFileViewModel>((LannoDor.Client.Entities.Workflow.WorkflowFile @file) => new WorkflowFileViewModel(@file, ProjectUsers))).OrderByDescending<WorkflowFileViewModel, System.DateTimeOffset>(new System.Func<WorkflowFileViewModel, System.DateTimeOffset>((WorkflowFileViewModel p) => p.CreatedOn)));
            this.Files.ReplaceAll(fileVms);
            if (!initializing) {
                // Outside initialization the entity's array is swapped for the passed one, null
                // included.
                _source.Files = files;
            }
        }
        private void UpdateWorkflowNumber() {
            // PadLeft widens to four digits but never cuts. Prefix "AB" with Number 7 gives
            // "AB-0007", and Number 12345 gives "AB-12345". A null WorkflowType adds nothing
            // before the dash, giving "-0007".
            WorkflowNumber = WorkflowType?.Prefix + "-" + Number.ToString().PadLeft(4, '0');
        }
        public void DeleteFile(LannoDor.Core.Interfaces.IFileViewModel @file) {
            // Removes the view model from Files and the entry with the same Id from the entity's
            // array.
            Files.Remove(@file);
            _source.Files = System.Linq.Enumerable.ToArray<LannoDor.Client.Entities.Workflow.WorkflowFile>(System.Linq.Enumerable.Where<LannoDor.Client.Entities.Workflow.WorkflowFile>(_source.Files, new System.Func<LannoDor.Client.Entities.Workflow.WorkflowFile, bool>((LannoDor.Client.Entities.Workflow.WorkflowFile p) => p.Id != @file.Id)));
        }
        private void ShowMenu(object sender) {
            // Keeps the sender readable through WorkflowMenuButton while the popover is shown.
            WorkflowMenuButton = sender;
            this.ShowPopoverViewModel<LannoDor.Core.ViewModels.Workflows.Popovers.WorkflowItemMenuViewModel>(sender, null, null, false);
        }
        private void ShowPinMenu(object sender) {
            // Keeps the sender readable through PinMenuButton while the pin popover is shown.
            PinMenuButton = sender;
            this.ShowPopoverViewModel<LannoDor.Core.ViewModels.Workflows.Popovers.WorkflowPinMenuViewModel>(sender, null, null, false);
        }
        private void OpenWorkflowDetail() {
            // Needs a non-null WorkflowType for its Id; the detail view loads the workflow by
            // project, workflow and type id.
            this.ShowViewModel<WorkflowDetailViewModel, LannoDor.Core.Models.Navigation.WorkflowNavModel>(new LannoDor.Core.Models.Navigation.WorkflowNavModel(){ProjectId = ProjectId, WorkflowId = new System.Nullable<System.Guid>(Id), WorkflowTypeId = WorkflowType.Id});
        }
        private bool InnerHasChanges() {
            // Compares each editable property with the entity field it is written back to by
            // ToWorkflow. The dates, amounts and texts compare by value; the two id arrays compare
            // with != as array references.
            return DateRequired != _source.DateRequired
                || Name != _source.Name
                || Reference != _source.Reference
                || _source.ProjectUserAssigneeIds != ProjectUserAssigneeIds
                || _source.DisciplineIds != DisciplineIds
                || _source.ProjectWorkflowStatusId != SelectedStatus?.Id
                || _source.ProjectUserRaisedById != SelectedRaisedBy?.Id
                || _source.DateClosed != DateClosed
                || _source.DateOpened != DateOpened
                || _source.Description != Description
                || _source.MoreInformation != MoreInformation
                || _source.Resolution != Resolution
                || _source.CostImpact != CostImpact
                || _source.ScheduleImpact != ScheduleImpact;
        }
        public LannoDor.Client.Entities.Workflow.Workflow ToWorkflow() {
            // Writes the edited values back into the same entity instance and returns it, so the
            // caller and this view model share the updated object.
            _source.DateRequired = DateRequired;
            // Text fields go through CheckForEmptyTextChange so an untouched empty field keeps its
            // original null or empty form.
            _source.Name = CheckForEmptyTextChange(_source.Name, Name);
            _source.Reference = CheckForEmptyTextChange(_source.Reference, Reference);
            _source.ProjectUserAssigneeIds = ProjectUserAssigneeIds;
            _source.DisciplineIds = DisciplineIds;
            _source.ProjectUserRaisedById = SelectedRaisedBy?.Id;
            _source.ProjectWorkflowStatusId = SelectedStatus?.Id;
            _source.ProjectWorkflowPriorityId = SelectedPriority?.Id;
            _source.DateClosed = DateClosed;
            _source.DateOpened = DateOpened;
            _source.CostImpact = CostImpact;
            _source.ScheduleImpact = ScheduleImpact;
            _source.Description = CheckForEmptyTextChange(_source.Description, Description);
            _source.MoreInformation = CheckForEmptyTextChange(_source.MoreInformation, MoreInformation);
            _source.Resolution = CheckForEmptyTextChange(_source.Resolution, Resolution);
            return _source;
        }
        private static string CheckForEmptyTextChange(string initialText, string changedText) {
            // Returns changedText unless both sides are null or empty. Initial null with changed
            // "" stays null, and initial "" with changed null stays "". Initial "text" with
            // changed "" gives "", so clearing a field is kept.
            if (!string.IsNullOrEmpty(initialText) || !string.IsNullOrEmpty(changedText)) {
                return changedText;
            }
            return initialText;
        }
        private bool IsStatusClosed() {
            // Looks up the selected status in the entity's list. When nothing is selected or the
            // id is not found, the status is null and the result is false.
            LannoDor.Client.Entities.Workflow.WorkflowStatus status = System.Linq.Enumerable.FirstOrDefault<LannoDor.Client.Entities.Workflow.WorkflowStatus>(LannoDor.Client.IEnumerableExtensions.Safe<LannoDor.Client.Entities.Workflow.WorkflowStatus>(_source.Statuses), new System.Func<LannoDor.Client.Entities.Workflow.WorkflowStatus, bool>((LannoDor.Client.Entities.Workflow.WorkflowStatus s) => s.Id == SelectedStatus?.Id));
            // Both Closed and Void count as closed, so IsPastDueDate is false for either.
            return status?.Type == LannoDor.Client.Entities.Workflow.ProjectWorkflowStatusType.Closed || status?.Type == LannoDor.Client.Entities.Workflow.ProjectWorkflowStatusType.Void;
        }
        private LannoDor.Client.Entities.Workflow.WorkflowStatus GetSelectedStatus(LannoDor.Core.Interfaces.IStatusDropdownItem status) {
            // Returns null for a null argument or an id not in _source.Statuses.
            return System.Linq.Enumerable.FirstOrDefault<LannoDor.Client.Entities.Workflow.WorkflowStatus>(LannoDor.Client.IEnumerableExtensions.Safe<LannoDor.Client.Entities.Workflow.WorkflowStatus>(_source.Statuses), new System.Func<LannoDor.Client.Entities.Workflow.WorkflowStatus, bool>((LannoDor.Client.Entities.Workflow.WorkflowStatus s) => s.Id == status?.Id));
        }
        private LannoDor.Core.Models.UserDropdownItem CreateUserDropDownItem(LannoDor.Database.Entities.User user, bool selected = false) {
            // A null user gives a null item; callers use this for ids with no matching user.
            if (user == null) {
                return null;
            }
            // Takes the first character of each name. A null name gives no character, while an
            // empty string gives the default char through FirstOrDefault. FirstName "Ana" and
            // LastName "Ruiz" give the acronym "AR".
            System.Nullable<char> firstInitial = user.FirstName == null ? null : System.Linq.Enumerable.FirstOrDefault<char>(user.FirstName);
            System.Nullable<char> lastInitial = user.LastName == null ? null : System.Linq.Enumerable.FirstOrDefault<char>(user.LastName);
            // Id is the project relation id, matching the assignee and raiser ids. IsCurrentUser
            // compares the account UserId instead.
            return new LannoDor.Core.Models.UserDropdownItem(){Id = user.UserProjectRelationId, Name = user.FullName, IsActive = user.IsActive, IsCurrentUser = user.UserId == _currentUserId, Acronym = $"{firstInitial}{lastInitial}", Selected = selected};
        }
        private LannoDor.Core.Models.OrderedDropDownItem CreateDropDownItem(LannoDor.Client.Entities.Discipline item, bool selected = false) {
            // A null discipline gives a null item, as for unknown DisciplineIds.
            if (item == null) {
                return null;
            }
            // Order is copied so selected items can be sorted like the full list.
            return new LannoDor.Core.Models.OrderedDropDownItem(){Id = item.Id, Name = item.Name, IsActive = item.IsActive, Selected = selected, Order = item.Order};
        }
        private string FormatCreatedBy() {
            LannoDor.Core.Converters.DateConverter converter = new LannoDor.Core.Converters.DateConverter();
            // CreatedOn.Value throws when CreatedOn is null, so this needs a creation date. The
            // date is shown in local time with the "docRevisionFormat" converter parameter.
            string createdOn = converter.Convert(CreatedOn.Value.ToLocalTime(), typeof(string), "docRevisionFormat", System.Globalization.CultureInfo.CurrentCulture) as string;
            // Joins the localized "created on" text, the date, the localized "by" text and the
            // creator's name with single spaces; a null CreatedBy leaves the name empty.
            return string.Concat(string.Concat(global::Extensions.IMvxTextProviderExtensions.GetText(TextProvider, "workflow_general_created_on"), " " + createdOn + " ", global::Extensions.IMvxTextProviderExtensions.GetText(TextProvider, "workflow_general_by")), " " + CreatedBy?.FullName);
        }
        private string FormatDueDateHeader() {
            // No due date gives an empty header.
            if (!DateRequired.HasValue) {
                return string.Empty;
            }
            if (IsPastDueDate) {
                // Counts whole days from DateRequired to now. Due 3 days and 5 hours ago gives 3.
                // Due yesterday at 23:00 with now 08:00 is past due by the date rule but gives 0
                // days.
                System.Nullable<int> overdueDays = ((System.DateTimeOffset)System.DateTime.Now - DateRequired)?.Days;
                return string.Format(global::Extensions.IMvxTextProviderExtensions.GetText(TextProvider, "workflow_due_date_overdue"), overdueDays);
            }
            // An unset date returned earlier, and a date that is not past due shows the plain
            // due-date label.
            return global::Extensions.IMvxTextProviderExtensions.GetText(TextProvider, "workflow_due_date");
        }
        public void Dispose() {
            // Runs the shared cleanup once and tells the GC no finalizer work remains.
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
        private void Dispose(bool disposing) {
            // A second call returns at once, so Dispose may be called more than once.
            if (_isDisposed) {
                return;
            }
            if (disposing) {
                _subscriptions.Dispose();
            }
            _isDisposed = true;
        }
        public string[] SearchableText {
            // Six fields, each run through LowerizedNoDiacritics, form the search keys: name,
            // number, reference, description, more information and resolution.
            get => new string[]{LannoDor.Client.Extensions.StringExtensions.LowerizedNoDiacritics(Name), LannoDor.Client.Extensions.StringExtensions.LowerizedNoDiacritics(WorkflowNumber), LannoDor.Client.Extensions.StringExtensions.LowerizedNoDiacritics(Reference), LannoDor.Client.Extensions.StringExtensions.LowerizedNoDiacritics(Description), LannoDor.Client.Extensions.StringExtensions.LowerizedNoDiacritics(MoreInformation), LannoDor.Client.Extensions.StringExtensions.LowerizedNoDiacritics(Resolution)};
        }
        public LannoDor.Core.Extensions.ObservableList<LannoDor.Core.ViewModels.DailyReports.Entities.CommentViewModel> Comments {
            get;
            set;
        }
        public string CommentText {
            get => _commentText;
            set {
                // Text is capped at 2000 characters. A real change refreshes AddCommentCommand and
                // CanAddComment. RaisePropertyChanged returns a task here, so FireAndForget starts
                // it without waiting for it.
                if (this.SetProperty<string>(ref _commentText, LannoDor.Core.Extensions.StringExtensions.Truncate(value, 2000), "CommentText")) {
                    LannoDor.Core.Extensions.ICommandExtensions.RaiseCanExecuteChanged(AddCommentCommand);
                    LannoDor.Core.Extensions.TaskExtensions.FireAndForget(this.RaisePropertyChanged("CanAddComment"), null, null, null, true);
                }
            }
        }
        public string PlaceholderText {
            get => global::Extensions.IMvxTextProviderExtensions.GetText(TextProvider, "daily_report_comment_placeholder");
        }
        public System.Windows.Input.ICommand AddCommentCommand {
            get;
            set;
        }
        public bool CanEditGeneralComments {
            get => true;
        }
        private async System.Threading.Tasks.Task AddComment() {
            // The service creates the comment from the trimmed text with no badge and no date. If
            // this throws, the comment is not added and the text is kept.
            LannoDor.Client.Entities.Workflow.WorkflowComment comment = await _workflowService.CreateComment(ProjectId, Id, CommentText.Trim(), LannoDor.Client.Entities.Shared.ProjectCommentBadge.None, default(System.Nullable<System.DateTimeOffset>), null, false);
            // Inserting at index 0 keeps the list newest first, as the constructor ordered it.
            Comments.Insert(0, new LannoDor.Core.ViewModels.DailyReports.Entities.CommentViewModel(comment, _currentUserId));
            // Clearing the text goes through the setter, which disables AddCommentCommand again.
            CommentText = string.Empty;
        }
        private async System.Threading.Tasks.Task OnStatusChanged(LannoDor.Core.Interfaces.IStatusDropdownItem changedStatus) {
            // changedStatus must match one of the entity's statuses; otherwise status is null and
            // reading its Type throws.
            LannoDor.Client.Entities.Workflow.WorkflowStatus status = GetSelectedStatus(changedStatus);
            // Moving to an Open or Closed status requires a Name. Without one the user is alerted
            // with the title label appended, the Selected flags are moved back, and SelectedStatus
            // returns to PreviousStatus without any save.
            if ((status.Type == LannoDor.Client.Entities.Workflow.ProjectWorkflowStatusType.Open || status.Type == LannoDor.Client.Entities.Workflow.ProjectWorkflowStatusType.Closed) && string.IsNullOrEmpty(Name)) {
                await _asyncAlert.ShowSystem(Localize("workflow_status_not_saved_title"), Localize("workflow_status_not_saved_message") + TitleLabel, Localize("ok"), null);
                SelectedStatus.Selected = false;
                SelectedStatus = PreviousStatus;
                SelectedStatus.Selected = true;
                return;
            }
            // The new status is saved, then data is synced down and the workflow reloaded, because
            // the service can set the opened and closed dates and the number as part of the
            // change.
            await SaveStatus(changedStatus.Id);
            await _workflowService.SyncDown(ProjectId);
            LannoDor.Client.Entities.Workflow.Workflow workflow = await _workflowService.GetWorkflow(Id);
            // The reloaded dates are converted to the project's timezone like the constructor's,
            // and a date the service cleared becomes null.
            DateOpened = workflow.DateOpened.HasValue ? LannoDor.Core.Extensions.DateTimeExtensions.ToTimezone(workflow.DateOpened.Value, Project.Timezone) : null;
            DateClosed = workflow.DateClosed.HasValue ? LannoDor.Core.Extensions.DateTimeExtensions.ToTimezone(workflow.DateClosed.Value, Project.Timezone) : null;
            // A number is adopted from the reloaded workflow only while the local Number is 0 or
            // negative. A positive number already shown is kept.
            if (!(Number > 0)) {
                Number = workflow.Number;
                await this.RaisePropertyChanged("Title");
            }
            // The status type is updated only after the save succeeded, which also refreshes the
            // pending-date flags.
            WorkflowStatusType = status.Type;
            PreviousStatus = changedStatus;
            // Pin marker colors come from SelectedStatus, not from changedStatus.
            PinMarkerStatusColor = SelectedStatus?.Color;
            PinMarkerStatusBorderColor = SelectedStatus?.BorderColor;
            PinMarkerWorkflowNumber = WorkflowNumber;
        }
        private async System.Threading.Tasks.Task SaveStatus(System.Guid newStatusId) {
            // Only the status id is changed here. The whole entity goes to Update, so fields not
            // yet copied by ToWorkflow go out with their previously stored values.
            _source.ProjectWorkflowStatusId = new System.Nullable<System.Guid>(newStatusId);
            await _workflowService.Update(_source, default(System.Nullable<System.DateTimeOffset>), null);
        }
        private async System.Threading.Tasks.Task OnPriorityChanged(LannoDor.Core.Interfaces.IStatusDropdownItem changedPriority) {
            // Saves the priority at once with the rest of the entity as it currently stands. A
            // failing Update leaves the new id in _source.
            _source.ProjectWorkflowPriorityId = new System.Nullable<System.Guid>(changedPriority.Id);
            await _workflowService.Update(_source, default(System.Nullable<System.DateTimeOffset>), null);
        }
        private async System.Threading.Tasks.Task ShareWorkflow(object originatingView) {
            // The link has the form base/organization id/project id/Custom/workflow type
            // id/edit/workflow id; Project and WorkflowType must be non-null.
            string baseUrl = await MvvmCross.Mvx.IoCProvider.Resolve<LannoDor.Core.Interfaces.IResourceService>().GetWebAppBaseUrl();
            string url = $"{baseUrl}/{Project.OrganizationId}/{Project.Id}/Custom/{WorkflowType.Id}/edit/{Id}";
            await LannoDor.Core.Helpers.ShareHelper.ShareLink(originatingView, url);
        }
        private async System.Threading.Tasks.Task ExportPdf() {
            // The title names the workflow type in both branches; only the message differs between
            // success and failure.
            if (await _workflowService.GeneratePdfExport(ProjectId, Id)) {
                await _asyncAlert.ShowSystem(string.Format(Localize("workflow_export_pdf_title"), WorkflowType.NameSingular), Localize("daily_report_export_details_message"), Localize("ok"), null);
            }
            else {
                await _asyncAlert.ShowSystem(string.Format(Localize("workflow_export_pdf_title"), WorkflowType.NameSingular), Localize("error_generating_pdf"), Localize("ok"), null);
            }
        }
        public bool HasWorkflowPins {
            get => _hasWorkflowPins;
            set => this.SetProperty<bool>(ref _hasWorkflowPins, value, "HasWorkflowPins");
        }
        public string PinSnapshotUrl {
            get => _pinSnapshotUrl;
            set {
                // Raises on every assignment, equal value or not, unlike the SetProperty-based pin
                // properties.
                _pinSnapshotUrl = value;
                this.RaisePropertyChanged("PinSnapshotUrl");
            }
        }
        public string PinDocumentName {
            get => _pinDocumentName;
            set => this.SetProperty<string>(ref _pinDocumentName, value, "PinDocumentName");
        }
        public int PinX {
            get => _pinX;
            set => this.SetProperty<int>(ref _pinX, value, "PinX");
        }
        public int PinY {
            get => _pinY;
            set => this.SetProperty<int>(ref _pinY, value, "PinY");
        }
        public int PinDocumentWidth {
            get => _pinDocumentWidth;
            set => this.SetProperty<int>(ref _pinDocumentWidth, value, "PinDocumentWidth");
        }
        public int PinDocumentHeight {
            get => _pinDocumentHeight;
            set => this.SetProperty<int>(ref _pinDocumentHeight, value, "PinDocumentHeight");
        }
        public int CurrentPinIndex {
            get => _currentPinIndex;
            set {
                // The pin navigation flags and the counter label are computed from the index and
                // total, so a real change to either raises all three.
                if (this.SetProperty<int>(ref _currentPinIndex, value, "CurrentPinIndex")) {
                    this.RaisePropertyChanged("CanGoNext");
                    this.RaisePropertyChanged("CanGoPrevious");
                    this.RaisePropertyChanged("CurrentPinLabel");
                }
            }
        }
        public int TotalPinCount {
            get => _totalPinCount;
            set {
                if (this.SetProperty<int>(ref _totalPinCount, value, "TotalPinCount")) {
                    this.RaisePropertyChanged("CanGoNext");
                    this.RaisePropertyChanged("CanGoPrevious");
                    this.RaisePropertyChanged("CurrentPinLabel");
                }
            }
        }
        public bool CanGoNext {
            // Index 2 of 3 pins gives false. With 0 pins the bound is -1, so this is false for any
            // index of 0 or more.
            get => CurrentPinIndex < TotalPinCount - 1;
        }
        public bool CanGoPrevious {
            get => CurrentPinIndex > 0;
        }
        public string CurrentPinLabel {
            // Uses the localized format when Localize returns text, else the Strings resource.
            // Argument 0 is the one-based position and argument 1 the total, so index 1 of 5 shows
            // position 2 of 5.
            get => string.Format(Localize("workflow_pin_counter_format") ?? Strings.workflow_pin_counter_format, CurrentPinIndex + 1, TotalPinCount);
        }
        public System.Windows.Input.ICommand NextPinCommand {
            get => _nextPinCommand;
            set => this.SetProperty<System.Windows.Input.ICommand>(ref _nextPinCommand, value, "NextPinCommand");
        }
        public System.Windows.Input.ICommand PreviousPinCommand {
            get => _previousPinCommand;
            set => this.SetProperty<System.Windows.Input.ICommand>(ref _previousPinCommand, value, "PreviousPinCommand");
        }
        public System.Windows.Input.ICommand ShowPinMenuCommand {
            get;
            private set;
        }
        public object PinMenuButton {
            get;
            private set;
        }
        public System.Windows.Input.ICommand NavigateToDocumentAtPinCommand {
            get => _navigateToDocumentAtPinCommand;
            set => this.SetProperty<System.Windows.Input.ICommand>(ref _navigateToDocumentAtPinCommand, value, "NavigateToDocumentAtPinCommand");
        }
        public System.Windows.Input.ICommand DeletePinCommand {
            get => _deletePinCommand;
            set => this.SetProperty<System.Windows.Input.ICommand>(ref _deletePinCommand, value, "DeletePinCommand");
        }
        public string PinMarkerStatusColor {
            get => _pinMarkerStatusColor;
            set => this.SetProperty<string>(ref _pinMarkerStatusColor, value, "PinMarkerStatusColor");
        }
        public string PinMarkerStatusBorderColor {
            get => _pinMarkerStatusBorderColor;
            set => this.SetProperty<string>(ref _pinMarkerStatusBorderColor, value, "PinMarkerStatusBorderColor");
        }
        public string PinMarkerWorkflowNumber {
            get => _pinMarkerWorkflowNumber;
            set => this.SetProperty<string>(ref _pinMarkerWorkflowNumber, value, "PinMarkerWorkflowNumber");
        }
        public string PinMarkerIconName {
            get => _pinMarkerIconName;
            set => this.SetProperty<string>(ref _pinMarkerIconName, value, "PinMarkerIconName");
        }
    }
}
