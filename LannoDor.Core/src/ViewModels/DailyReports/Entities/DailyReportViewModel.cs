/*
 * Wraps one DailyReport entity for viewing and editing. On construction it copies the entity's
 * scalar fields into observable properties and wraps each section's items in child view models
 * held in observable lists. ToDailyReport later writes the scalars back into that same entity.
 * Status is derived from the reporter, completion date, reviewer and review date. The permission
 * flags combine that status with IsStarted and the current user's role, and Init wires change
 * streams so these flags are re-raised when a section changes. Photos and documents are loaded
 * later through the Initialize methods, and the general comments list is kept newest first.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Extensions;
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.Plugin.ResxLocalization;
using MvvmCross.ViewModels;
using LannoDor.Client;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Client.Entities.Shared;
using LannoDor.Core.Converters;
using LannoDor.Core.Enums.DailyReport;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModelsContext;
using LannoDor.Database.Entities;
using User = LannoDor.Database.Entities.User;
using ProjectRole = LannoDor.Client.Entities.ProjectRole;

namespace LannoDor.Core.ViewModels.DailyReports.Entities
{
    /// <summary>
    /// Binding source for one daily report. It implements IKeyObject through Id, IDisposable to
    /// tear down the reactive subscriptions made in Init, and ICommentsViewModel through the
    /// Comments region at the end.
    /// </summary>
    public class DailyReportViewModel : MvxNotifyPropertyChanged, IKeyObject, IDisposable, ICommentsViewModel
    {
        private readonly MvxResxTextProvider _textProvider;
        private string _name;
        /// <summary>
        /// Backing fields for the editable scalars. Each section has a None flag and a comment, and
        /// they reach _source only when ToDailyReport runs, so InnerHasChanges compares them
        /// against the untouched entity until then.
        /// </summary>
        private DateTimeOffset _dateReport;
        private ProjectUser _reporter;
        private ProjectUser _reviewer;
        private WeatherViewModel _weather;
        private string _weatherComment;
        private bool _workforceIsNone;
        private string _workforceComment;
        private bool _equipmentIsNone;
        private string _equipmentComment;
        private bool _photosIsNone;
        private string _photosComment;
        private bool _observationsIsNone;
        private string _observationsComment;
        private bool _healthSafetyIsNone;
        private string _healthSafetyComment;
        private bool _deliveryIsNone;
        private string _deliveryComment;
        private bool _visitorsIsNone;
        private string _visitorsComment;
        private bool _documentsIsNone;
        private string _documentsComment;
        private bool _isDisposed;
        /// <summary>
        /// The two loaded flags switch PhotosCount and DocumentsCount from counting the raw entity
        /// data to counting the view model lists. They flip once and are never reset.
        /// </summary>
        private bool _arePhotosLoaded;
        private bool _areDocumentsLoaded;

        /// <summary>
        /// This is the wrapped entity, and the view model holds the same instance from construction
        /// onward. Id, IsActive and ToDailyReport write straight into it, and InnerHasChanges reads
        /// it as the baseline.
        /// </summary>
        private readonly DailyReport _source;
        private readonly Guid _currentUserId;
        /// <summary>
        /// The role is fixed at construction, so IsReportManager, IsReportCollaborator and the
        /// access checks never change during this instance's lifetime.
        /// </summary>
        private readonly ProjectRole _projectRole;
        
        /// <summary>
        /// Backing list for Comments. It is assigned through the property setter so the
        /// CollectionChanged handler that keeps CommentsCount current gets attached.
        /// </summary>
        private ObservableList<CommentViewModel> _comments;


        /// <summary>
        /// Resolved from the MvvmCross IoC container when the instance is created, together with
        /// the other resolved fields further down. The container must already have these services
        /// registered before any report view model is constructed.
        /// </summary>
        public IMvxPluralLanguageBinder TextSource { get; } = Mvx.IoCProvider.Resolve<IMvxPluralLanguageBinder>();

        /// <summary>
        /// Reads and writes pass directly to the entity's Id, with no change notification.
        /// </summary>
        public Guid Id
        {
            get => _source.Id;
            set => _source.Id = value;
        }

        /// <summary>
        /// The getter returns the formatted CopyReportInfo text. The value passed to the setter is
        /// kept in _name, but the getter never reads it.
        /// </summary>
        public string Name
        {
            get => CopyReportInfo;
            set => _name = value;
        }

        /// <summary>
        /// Inverts the entity's IsDeleted flag in both directions. Setting IsActive to false marks
        /// the source as deleted.
        /// </summary>
        public bool IsActive
        {
            get => !_source.IsDeleted;
            set => _source.IsDeleted = !value;
        }

        public Guid ProjectId => _source.ProjectId;

        public DateTimeOffset DateReport
        {
            get => _dateReport;
            set => SetProperty(ref _dateReport, value);
        }

        /// <summary>
        /// Changing the reporter also re-raises HasReporter and IsReporter. A raised IsReporter
        /// then feeds the merged stream in Init, which refreshes every permission flag.
        /// </summary>
        public ProjectUser Reporter
        {
            get => _reporter;
            set
            {
                if (SetProperty(ref _reporter, value))
                {
                    RaisePropertyChanged(nameof(HasReporter));
                    RaisePropertyChanged(nameof(IsReporter));
                }
            }
        }

        /// <summary>
        /// Changing the reviewer affects three derived values: HasReviewer, IsReviewer and Status.
        /// Status depends on whether a reviewer exists once the report is completed.
        /// </summary>
        public ProjectUser Reviewer
        {
            get => _reviewer;
            set
            {
                if (SetProperty(ref _reviewer, value))
                {
                    RaisePropertyChanged(nameof(HasReviewer));
                    RaisePropertyChanged(nameof(IsReviewer));
                    RaisePropertyChanged(nameof(Status));
                }
            }
        }

        public bool IsReportCollaborator => _projectRole.IsDailyReportCollaborator();

        public bool IsReportManager => _projectRole.IsDailyReportManager();

        public bool HasReviewer => Reviewer != null;

        public bool HasReporter => Reporter != null;

        /// <summary>
        /// This is true only when the reporter's UserId equals the signed-in user and the role
        /// grants daily-report access. With no reporter, the null-conditional compares null to a
        /// Guid, which yields false.
        /// </summary>
        public bool IsReporter => Reporter?.UserId == _currentUserId && _projectRole.HasDailyReportsAccess();
        public bool IsReviewer => Reviewer?.UserId == _currentUserId && _projectRole.HasDailyReportsAccess();

        /// <summary>
        /// Only managers may change the reporter. An unassigned report can always be reassigned,
        /// and an in-progress one only until IsStarted turns true, so an untouched assigned report
        /// can still be handed to someone else.
        /// </summary>
        public bool CanEditReporter =>
            (Status == ReportStatus.Unassigned && IsReportManager) ||
            (Status == ReportStatus.InProgress && !IsStarted && IsReportManager);

        /// <summary>
        /// A manager may change the reviewer at any point before approval. The reporter may change
        /// it only while the report is Unassigned, InProgress or Completed, and not once it is in
        /// review.
        /// </summary>
        public bool CanEditReviewer =>
            (Status != ReportStatus.Approved && IsReportManager) || 
            (Status != ReportStatus.Approved && Status != ReportStatus.InReview && IsReporter);

        /// <summary>
        /// The report date is editable only while nobody has started entering section data, and
        /// only in the Unassigned or InProgress states. Both managers and the reporter can change
        /// it.
        /// </summary>
        public bool CanEditReportDate =>
            (Status == ReportStatus.Unassigned || Status == ReportStatus.InProgress) && !IsStarted && (IsReportManager || IsReporter);

        /// <summary>
        /// Aggregates the three field permissions so a view can show a single edit entry when any
        /// of them applies.
        /// </summary>
        public bool CanEditReportDetails => CanEditReporter || CanEditReviewer || CanEditReportDate;

        /// <summary>
        /// Deletion is allowed in Unassigned and InProgress states for managers or the reporter.
        /// Once completed, reviewed or approved the report cannot be deleted from here.
        /// </summary>
        public bool CanDelete => Status != ReportStatus.Completed && Status != ReportStatus.InReview 
                                                                   && Status != ReportStatus.Approved && (IsReportManager || IsReporter);
        
        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this reads as (InProgress and the user is the
        /// reporter) or (InReview and the user is both reviewer and manager). A reporter who is not
        /// a manager therefore cannot edit sections during review.
        /// </summary>
        public bool CanEditSectionData => Status == ReportStatus.InProgress && IsReporter || Status == ReportStatus.InReview 
                                                                                          && IsReviewer && IsReportManager;

        /// <summary>
        /// A report counts as started as soon as any of the following holds: one of the weather,
        /// workforce, equipment or visitors comments is non-empty, any section None flag is set, or
        /// any section list or DocumentIds has an entry. Every term is OR-ed, so a single value is
        /// enough.
        /// </summary>
        public bool IsStarted => !string.IsNullOrEmpty(WeatherComment) ||
                                 !string.IsNullOrEmpty(WorkforceComment) ||
                                 !string.IsNullOrEmpty(EquipmentComment) ||
                                 !string.IsNullOrEmpty(VisitorsComment) ||
                                 WorkforceIsNone ||
                                 Workforces.Safe().Any() ||
                                 EquipmentIsNone ||
                                 Equipment.Safe().Any() ||
                                 PhotosIsNone ||
                                 Photos.Safe().Any() ||
                                 DocumentIds.Safe().Any() ||
                                 DocumentsIsNone || 
                                 Documents.Safe().Any() ||
                                 ObservationsIsNone ||
                                 Observations.Safe().Any() ||
                                 HealthSafetyIsNone ||
                                 HealthSafety.Safe().Any() ||
                                 VisitorsIsNone ||
                                 Visitors.Safe().Any() ||
                                 DeliveryIsNone ||
                                 Deliveries.Safe().Any();

        /// <summary>
        /// Checked in order, the first missing step decides the state. For example, with a reporter
        /// and DateCompleted set but no reviewer, the result is Completed. With a reviewer added
        /// but DateReviewed still null, it becomes InReview. When both dates and both people are
        /// present, it is Approved.
        /// </summary>
        public ReportStatus Status
        {
            get
            {
                if (Reporter?.UserId == null)
                    return ReportStatus.Unassigned;

                if (_source.DateCompleted == null)
                    return ReportStatus.InProgress;

                if (Reviewer?.UserId == null)
                    return ReportStatus.Completed;

                if (_source.DateReviewed == null)
                    return ReportStatus.InReview;

                return ReportStatus.Approved;
            }
        }

        public WeatherViewModel Weather
        {
            get => _weather;
            set
            {
                if (SetProperty(ref _weather, value))
                {
                    RaisePropertyChanged(nameof(HasWeather));
                }
            }
        }

        /// <summary>
        /// A WeatherViewModel whose IsValid is false counts as no weather, same as a null one.
        /// </summary>
        public bool HasWeather => Weather != null && Weather.IsValid;

        /// <summary>
        /// The same setter shape is repeated for every section comment below. The stored value goes
        /// through Truncate(2000), and the callback handles the case where the stored text stayed
        /// the same.
        /// </summary>
        public string WeatherComment
        {
            get => _weatherComment;
            // Example: the field already holds a 2000-character text and the user types one more
            // character. The truncated result equals the field, so SetProperty reports no change.
            // However, the raw value still differs from the field, so WeatherComment is raised
            // anyway and the bound editor drops the extra character.
            set => SetProperty(ref _weatherComment, value.Truncate(2000),
                hasChanged =>
                {
                    // when same truncated value did not actually change _weatherComment, raise property changed
                    if (!hasChanged && _weatherComment != value)
                    {
                        RaisePropertyChanged(nameof(WeatherComment));
                    }
                });
        }

        public ObservableList<WorkforceViewModel> Workforces { get; }
        
        public bool HasWorkforce => Workforces.Safe().Any();

        /// <summary>
        /// The list is assigned in the constructor, but the null-conditional keeps the count at 0
        /// if the getter runs before that assignment.
        /// </summary>
        public int WorkforcesCount => Workforces?.Count ?? 0;
        
        public bool HasWorkforceOrComment => HasWorkforce || !string.IsNullOrEmpty(WorkforceComment);
               
        /// <summary>
        /// Sums each workforce entry's TotalHours. An empty list gives 0.
        /// </summary>
        public double WorkforceTotalHours => Workforces.Safe().Select(w => w.TotalHours).Sum();
        
        public bool WorkforceIsNone
        {
            get => _workforceIsNone;
            set => SetProperty(ref _workforceIsNone, value);
        }
        
        public string WorkforceComment
        {
            get => _workforceComment;
            // Unlike WeatherComment, this callback raises HasWorkforceOrComment on every set,
            // whether or not the text changed, because that flag depends on the comment being
            // empty.
            set => SetProperty(ref _workforceComment, value.Truncate(2000),
                hasChanged =>
                {
                    RaisePropertyChanged(nameof(HasWorkforceOrComment));
                    // when same truncated value did not actually change _workforceComment, raise property changed
                    if (!hasChanged && _workforceComment != value)
                    {
                        RaisePropertyChanged(nameof(WorkforceComment));
                    }
                });
        }

        public ObservableList<EquipmentViewModel> Equipment { get; }
        
        public bool HasEquipment => Equipment.Safe().Any();
        
        public int EquipmentCount => Equipment?.Count ?? 0;

        public bool HasEquipmentOrComment => HasEquipment || !string.IsNullOrEmpty(EquipmentComment);

        public double EquipmentTotalHours => Equipment.Safe().Select(w => w.TotalHours).Sum();

        public bool EquipmentIsNone
        {
            get => _equipmentIsNone;
            set => SetProperty(ref _equipmentIsNone, value);
        }
        
        public string EquipmentComment
        {
            get => _equipmentComment;
            set => SetProperty(ref _equipmentComment, value.Truncate(2000),
                hasChanged =>
                {
                    RaisePropertyChanged(nameof(HasEquipmentOrComment));
                    // when same truncated value did not actually change _equipmentComment, raise property changed
                    if (!hasChanged && _equipmentComment != value)
                    {
                        RaisePropertyChanged(nameof(EquipmentComment));
                    }
                });
        }

        public bool HasPhotos => Photos.Safe().Any();
        
        /// <summary>
        /// Before InitializePhotos runs, Photos is empty, so the count comes from the entity's
        /// photo array. Afterwards it comes from the loaded view models, which include any photos
        /// added with InsertPhotos.
        /// </summary>
        public int PhotosCount => _arePhotosLoaded ? Photos.Count : _source.Photos.Safe().Count();
        
        public bool HasPhotosOrComment => HasPhotos || !string.IsNullOrEmpty(PhotosComment);

        public bool PhotosIsNone
        {
            get => _photosIsNone;
            set => SetProperty(ref _photosIsNone, value);
        }

        public string PhotosComment
        {
            get => _photosComment;
            set => SetProperty(ref _photosComment, value.Truncate(2000),
                hasChanged =>
                {
                    RaisePropertyChanged(nameof(HasPhotosOrComment));
                    // when same truncated value did not actually change _photosComment, raise property changed
                    if (!hasChanged && _photosComment != value)
                    {
                        RaisePropertyChanged(nameof(PhotosComment));
                    }
                });
        }

        public ObservableList<ObservationViewModel> Observations { get; }
        
        public bool HasObservations => Observations.Safe().Any();
        
        public int ObservationsCount => Observations?.Count ?? 0;

        public bool HasObservationsOrComment => HasObservations || !string.IsNullOrEmpty(ObservationsComment);
        
        public bool ObservationsIsNone
        {
            get => _observationsIsNone;
            set => SetProperty(ref _observationsIsNone, value);
        }
        
        public string ObservationsComment
        {
            get => _observationsComment;
            set => SetProperty(ref _observationsComment, value.Truncate(2000),
                hasChanged =>
                {
                    RaisePropertyChanged(nameof(HasObservationsOrComment));
                    // when same truncated value did not actually change _observationsComment, raise property changed
                    if (!hasChanged && _observationsComment != value)
                    {
                        RaisePropertyChanged(nameof(ObservationsComment));
                    }
                });
        }

        public ObservableList<HealthSafetyViewModel> HealthSafety { get; }

        public bool HasHealthSafety => HealthSafety.Safe().Any();
        
        public int HealthSafetyCount => HealthSafety?.Count ?? 0;
        
        public bool HasHealthSafetyOrComment => HasHealthSafety || !string.IsNullOrEmpty(HealthSafetyComment);
        
        public bool HealthSafetyIsNone
        {
            get => _healthSafetyIsNone;
            set => SetProperty(ref _healthSafetyIsNone, value);
        }
        
        public string HealthSafetyComment
        {
            get => _healthSafetyComment;
            set => SetProperty(ref _healthSafetyComment, value.Truncate(2000),
                hasChanged =>
                {
                    RaisePropertyChanged(nameof(HasHealthSafetyOrComment));
                    // when same truncated value did not actually change _healthSafetyComment, raise property changed
                    if (!hasChanged && _healthSafetyComment != value)
                    {
                        RaisePropertyChanged(nameof(HealthSafetyComment));
                    }
                });
        }

        public ObservableList<DeliveryViewModel> Deliveries { get; }

        public bool HasDelivery => Deliveries.Safe().Any();
        
        public int DeliveriesCount => Deliveries?.Count ?? 0;
        
        public bool HasDeliveryOrComment => HasDelivery || !string.IsNullOrEmpty(DeliveryComment);

        public bool DeliveryIsNone
        {
            get => _deliveryIsNone;
            set => SetProperty(ref _deliveryIsNone, value);
        }
        
        public string DeliveryComment
        {
            get => _deliveryComment;
            set => SetProperty(ref _deliveryComment, value.Truncate(2000),
                hasChanged =>
                {
                    RaisePropertyChanged(nameof(HasDeliveryOrComment));
                    // when same truncated value did not actually change _deliveryComment, raise property changed
                    if (!hasChanged && _deliveryComment != value)
                    {
                        RaisePropertyChanged(nameof(DeliveryComment));
                    }
                });
        }

        public ObservableList<VisitorViewModel> Visitors { get; }

        public bool HasVisitors => Visitors.Safe().Any();
        
        public int VisitorsCount => Visitors?.Count ?? 0;
        
        public bool HasVisitorsOrComment => HasVisitors || !string.IsNullOrEmpty(VisitorsComment);
        
        public bool VisitorsIsNone
        {
            get => _visitorsIsNone;
            set => SetProperty(ref _visitorsIsNone, value);
        }
        
        public string VisitorsComment
        {
            get => _visitorsComment;
            set => SetProperty(ref _visitorsComment, value.Truncate(2000),
                hasChanged =>
                {
                    RaisePropertyChanged(nameof(HasVisitorsOrComment));
                    // when same truncated value did not actually change _visitorsComment, raise property changed
                    if (!hasChanged && _visitorsComment != value)
                    {
                        RaisePropertyChanged(nameof(VisitorsComment));
                    }
                });
        }

        /// <summary>
        /// Distinct project document ids referenced by the entity. Several DailyReportDocument rows
        /// pointing at one project document count once.
        /// </summary>
        public IEnumerable<Guid> DocumentIds =>
            _source?.Documents.Safe().Select(d => d.ProjectDocumentId).Distinct().Safe();

        /// <summary>
        /// Unlike the section lists, Photos and Documents are created empty by field initializers
        /// and are only filled by the Insert methods.
        /// </summary>
        public ObservableList<IPhotoViewModel> Photos { get; } = new ObservableList<IPhotoViewModel>();

        public ObservableList<IDocumentViewModel> Documents { get; } = new ObservableList<IDocumentViewModel>();

        public bool HasDocuments => Documents.Safe().Any();
        
        /// <summary>
        /// Before InitializeDocuments runs, the count is the number of distinct referenced document
        /// ids. After that it is the number of document view models actually inserted.
        /// </summary>
        public int DocumentsCount => _areDocumentsLoaded ? Documents.Count : DocumentIds.Safe().Count();
        
        public bool HasDocumentsOrComment => HasDocuments || !string.IsNullOrEmpty(DocumentsComment);
        
        public bool DocumentsIsNone
        {
            get => _documentsIsNone;
            set => SetProperty(ref _documentsIsNone, value);
        }
        
        public string DocumentsComment
        {
            get => _documentsComment;
            set => SetProperty(ref _documentsComment, value.Truncate(2000),
                hasChanged =>
                {
                    RaisePropertyChanged(nameof(HasDocumentsOrComment));
                    // when same truncated value did not actually change _documentsComment, raise property changed
                    if (!hasChanged && _documentsComment != value)
                    {
                        RaisePropertyChanged(nameof(DocumentsComment));
                    }
                });
        }

        /// <summary>
        /// "D" is the long date pattern, taken from the text provider's current language rather
        /// than the thread culture.
        /// </summary>
        private string FormattedReportDate => DateReport.ToString("D", _textProvider.CurrentLanguage.DateTimeFormat);

        private string By => _textProvider.GetText("by");

        /// <summary>
        /// Reporter.FullName is dereferenced without a null check. CopyReportInfo only reads this
        /// property after confirming Reporter is not null.
        /// </summary>
        private string FormattedReporter =>
            _localizedFullNameConverter?.Convert(Reporter.FullName, typeof(string), null, System.Globalization.CultureInfo.CurrentCulture) as string;

        /// <summary>
        /// Produces the long date followed by the localized "by" and the converted reporter name.
        /// Without a reporter, it returns the long date alone.
        /// </summary>
        public string CopyReportInfo =>
            Reporter != null
                ? $"{FormattedReportDate} {By} {FormattedReporter}"
                : FormattedReportDate;

        /// <summary>
        /// Recomputed on each read by comparing current values with _source, so it is not
        /// change-notified.
        /// </summary>
        public bool HasChanges => InnerHasChanges();

        private readonly ICommandFactory _commandFactory = Mvx.IoCProvider.Resolve<ICommandFactory>();
        private readonly LocalizedFullNameConverter _localizedFullNameConverter = new LocalizedFullNameConverter();
        private readonly IDailyReportService _dailyReportService = Mvx.IoCProvider.Resolve<IDailyReportService>();


        /// <summary>
        /// Field initializers, including the IoC resolutions, run before this body. The order
        /// inside the body also matters: the section lists must exist before Init attaches
        /// collection handlers to them, and Comments must be set before AddCommentCommand can be
        /// evaluated.
        /// </summary>
        public DailyReportViewModel(DailyReport source, Guid currentUserId, ProjectRole projectRole, MvxResxTextProvider textProvider)
        {
            // Fails fast on a null entity, because nearly every member dereferences _source.
            _source = source ?? throw new ArgumentNullException();
            _textProvider = textProvider;
            _currentUserId = currentUserId;
            _projectRole = projectRole;
            
            // Values are copied in through the property setters, so each fires its own change
            // notification. Init has not yet subscribed at this point, so none of these trigger
            // the derived-flag streams.
            DateReport = source.DateReport;

            // The reviewer is set before the reporter. Each setter raises its own Has/Is flags,
            // and Status is raised from the Reviewer setter.
            Reviewer = source.ProjectUserReviewer;
            Reporter = source.ProjectUserReporter;

            Weather = source.Weather != null ? new WeatherViewModel(source.Weather, textProvider) :  null ;
            // The comment setters apply Truncate(2000) to loaded text too. A stored comment longer
            // than that is shortened here, and then differs from _source in InnerHasChanges.
            WeatherComment = source.WeatherComments;

            // The workforce and equipment lists are built from each entity item in source order.
            // Observations and health-safety items below are sorted ascending by DateCreated.
            Workforces = new ObservableList<WorkforceViewModel>(source.Workforces.Safe().Select(w => new WorkforceViewModel(w)));
            WorkforceIsNone = source.WorkforceIsNone;
            WorkforceComment = source.WorkforceComments;

            Equipment = new ObservableList<EquipmentViewModel>(source.Equipment.Safe().Select(w => new EquipmentViewModel(w)));
            EquipmentIsNone = source.EquipmentIsNone; 
            EquipmentComment = source.EquipmentComments;

            PhotosIsNone = source.PhotosIsNone;
            PhotosComment = source.PhotosComments;

            DocumentsIsNone = source.DocumentsIsNone;
            DocumentsComment = source.DocumentsComments;

            Observations = new ObservableList<ObservationViewModel>(source.Observations.Safe().OrderBy(o => o.DateCreated).Select(o => new ObservationViewModel(o)));
            ObservationsIsNone = source.ObservationsIsNone;
            ObservationsComment = source.ObservationsComments;

            HealthSafety = new ObservableList<HealthSafetyViewModel>(source.HealthSafety.Safe().OrderBy(o => o.DateCreated).Select(o => new HealthSafetyViewModel(o)));
            HealthSafetyIsNone = source.HealthSafetyIsNone;
            HealthSafetyComment = source.HealthSafetyComments;

            // Deliveries without a Time become MinValue and so sort first. Ties are broken by
            // DateCreated. SortDeliveries repeats this ordering after edits.
            Deliveries = new ObservableList<DeliveryViewModel>(source.Deliveries.Safe()
                                                                      .OrderBy(d => d.Time ?? DateTimeOffset.MinValue)
                                                                      .ThenBy(d => d.DateCreated)
                                                                      .Select(o => new DeliveryViewModel(o)));
            DeliveryIsNone = source.DeliveryIsNone;
            DeliveryComment = source.DeliveriesComments;

            // Visitors sort by arrival, with a missing arrival first. Next comes departure, where
            // a missing departure maps to MinValue plus one minute, placing it after an explicit
            // MinValue departure but before any real time. Creation date breaks any remaining tie.
            Visitors = new ObservableList<VisitorViewModel>(source.Visitors.Safe()
                                                                   .OrderBy(d => d.Arrival ?? DateTimeOffset.MinValue)
                                                                   .ThenBy(d => d.Departure ?? DateTimeOffset.MinValue.AddMinutes(1))
                                                                   .ThenBy(d => d.DateCreated)
                                                                   .Select(v => new VisitorViewModel(v)));
            VisitorsIsNone = source.VisitorIsNone;
            VisitorsComment = source.VisitorComments;
            
            EquipmentComment = source.EquipmentComments;
            
            // Comments are built newest first. AddComment keeps that order by inserting new ones
            // at index 0.
            Comments = new ObservableList<CommentViewModel>(source.Comments.Safe().OrderByDescending(c => c.DateCreated).Select(c => new CommentViewModel(c, currentUserId)));
            
            // Commands are created before Init so that AddCommentCommand exists when the
            // CommentText setter calls RaiseCanExecuteChanged on it.
            InitCommands();
            Init();
        }

        private void InitCommands()
        {
            // The canExecute delegate reads CanAddComment, which requires non-whitespace text and
            // general comment rights. The CommentText setter signals it to re-evaluate.
            AddCommentCommand = _commandFactory.CreateAsyncCommand(AddComment, () => CanAddComment);
        }

        /// <summary>
        /// Sets up every derived-property notification. Each collection's CollectionChanged event
        /// re-raises that section's Has, Count and OrComment flags plus IsStarted. Status,
        /// IsStarted and IsReporter then fan out to the permission flags.
        /// </summary>
        private void Init()
        {
            // FromEventPattern attaches the handler when Subscribe is called and detaches it when
            // the subscription is disposed. DisposeWith ties that removal to _subscriptions, which
            // Dispose clears.
            Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                          h => Workforces.CollectionChanged += h,
                          h => Workforces.CollectionChanged -= h)
                      .Subscribe(_ =>
                      {
                          // Every add, remove, move, reset or replace triggers all five raises,
                          // including WorkforceTotalHours, since any of them can change the sum.
                          RaisePropertyChanged(nameof(HasWorkforce));
                          RaisePropertyChanged(nameof(WorkforcesCount));
                          RaisePropertyChanged(nameof(HasWorkforceOrComment));
                          RaisePropertyChanged(nameof(WorkforceTotalHours));
                          RaisePropertyChanged(nameof(IsStarted));
                      })
                      .DisposeWith(_subscriptions);

            Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                          h => Equipment.CollectionChanged += h,
                          h => Equipment.CollectionChanged -= h)
                      .Subscribe(_ =>
                      {
                          RaisePropertyChanged(nameof(HasEquipment));
                          RaisePropertyChanged(nameof(EquipmentCount));
                          RaisePropertyChanged(nameof(HasEquipmentOrComment));
                          RaisePropertyChanged(nameof(EquipmentTotalHours));
                          RaisePropertyChanged(nameof(IsStarted));
                      })
                      .DisposeWith(_subscriptions);

            // Photos and Documents have no total-hours value, so only the presence, count,
            // OrComment and IsStarted flags are raised for them.
            Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                          h => Photos.CollectionChanged += h,
                          h => Photos.CollectionChanged -= h)
                      .Subscribe(_ =>
                      {
                          RaisePropertyChanged(nameof(HasPhotos));
                          RaisePropertyChanged(nameof(PhotosCount));
                          RaisePropertyChanged(nameof(HasPhotosOrComment));
                          RaisePropertyChanged(nameof(IsStarted));
                      });

            Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                          h => Documents.CollectionChanged += h,
                          h => Documents.CollectionChanged -= h)
                      .Subscribe(_ =>
                      {
                          RaisePropertyChanged(nameof(HasDocuments));
                          RaisePropertyChanged(nameof(DocumentsCount));
                          RaisePropertyChanged(nameof(HasDocumentsOrComment));
                          RaisePropertyChanged(nameof(IsStarted));
                      });

            Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                          h => Observations.CollectionChanged += h,
                          h => Observations.CollectionChanged -= h)
                      .Subscribe(_ =>
                      {
                          RaisePropertyChanged(nameof(HasObservations));
                          RaisePropertyChanged(nameof(ObservationsCount));
                          RaisePropertyChanged(nameof(HasObservationsOrComment));
                          RaisePropertyChanged(nameof(IsStarted));
                      })
                      .DisposeWith(_subscriptions);

            Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                          h => HealthSafety.CollectionChanged += h,
                          h => HealthSafety.CollectionChanged -= h)
                      .Subscribe(_ =>
                      {
                          RaisePropertyChanged(nameof(HasHealthSafety));
                          RaisePropertyChanged(nameof(HealthSafetyCount));
                          RaisePropertyChanged(nameof(HasHealthSafetyOrComment));
                          RaisePropertyChanged(nameof(IsStarted));
                      })
                      .DisposeWith(_subscriptions);

            Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                          h => Deliveries.CollectionChanged += h,
                          h => Deliveries.CollectionChanged -= h)
                      .Subscribe(_ =>
                      {
                          RaisePropertyChanged(nameof(HasDelivery));
                          RaisePropertyChanged(nameof(DeliveriesCount));
                          RaisePropertyChanged(nameof(HasDeliveryOrComment));
                          RaisePropertyChanged(nameof(IsStarted));
                      })
                      .DisposeWith(_subscriptions);

            Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                          h => Visitors.CollectionChanged += h,
                          h => Visitors.CollectionChanged -= h)
                      .Subscribe(_ =>
                      {
                          RaisePropertyChanged(nameof(HasVisitors));
                          RaisePropertyChanged(nameof(VisitorsCount));
                          RaisePropertyChanged(nameof(HasVisitorsOrComment));
                          RaisePropertyChanged(nameof(IsStarted));
                      })
                      .DisposeWith(_subscriptions);

            // All six permission flags are raised together whenever any of the three inputs
            // changes. Raising a flag whose value did not change is harmless to bindings.
            Observable.Merge(this.ObservePropertyChanged(nameof(Status)),
                             this.ObservePropertyChanged(nameof(IsStarted)),
                             this.ObservePropertyChanged(nameof(IsReporter)))
                      .Subscribe(_ =>
                      {
                          RaisePropertyChanged(nameof(CanEditReportDate));
                          RaisePropertyChanged(nameof(CanEditReporter));
                          RaisePropertyChanged(nameof(CanEditReviewer));
                          RaisePropertyChanged(nameof(CanDelete));
                          RaisePropertyChanged(nameof(CanEditSectionData));
                          RaisePropertyChanged(nameof(CanEditGeneralComments));
                      })
                      .DisposeWith(_subscriptions);
            
            // Comment and None flag edits can start a report, so IsStarted is re-raised. This in turn cascades
            // into the permission flags above.
            Observable.Merge( 
                               this.ObservePropertyChanged(nameof(WeatherComment)),
                               this.ObservePropertyChanged(nameof(WorkforceComment)),
                               this.ObservePropertyChanged(nameof(EquipmentComment)),
                               this.ObservePropertyChanged(nameof(PhotosComment)),
                               this.ObservePropertyChanged(nameof(ObservationsComment)),
                               this.ObservePropertyChanged(nameof(DocumentsComment)),
                               this.ObservePropertyChanged(nameof(VisitorsComment)),
                               this.ObservePropertyChanged(nameof(WorkforceIsNone)),
                               this.ObservePropertyChanged(nameof(EquipmentIsNone)),
                               this.ObservePropertyChanged(nameof(PhotosIsNone)),
                               this.ObservePropertyChanged(nameof(DocumentsIsNone)),
                               this.ObservePropertyChanged(nameof(ObservationsIsNone)),
                               this.ObservePropertyChanged(nameof(HealthSafetyIsNone)),
                               this.ObservePropertyChanged(nameof(VisitorsIsNone)),
                               this.ObservePropertyChanged(nameof(DeliveryIsNone)))
                      .Subscribe(_ => RaisePropertyChanged(nameof(IsStarted)))
                      .DisposeWith(_subscriptions);
        }

        /// <summary>
        /// Marks photos as loaded before inserting, so the PhotosCount raised by the resulting
        /// CollectionChanged already reads the Photos list rather than the entity array.
        /// </summary>
        public void InitializePhotos(StorageInfo storageInfo, User[] usersInProject)
        {
            _arePhotosLoaded = true;
            InsertPhotos(storageInfo, usersInProject, _source.Photos);
        }
        
        /// <summary>
        /// Builds view models for the given photos and adds only those whose Id is not already in
        /// Photos. It returns every view model it built, including ones whose Id was already
        /// present; those returned duplicates are new instances and are not the objects held in
        /// Photos.
        /// </summary>
        public DailyReportPhotoViewModel[] InsertPhotos(StorageInfo storageInfo, User[] usersInProject, DailyReportPhoto[] photos)
        {
            // Each photo view model is built with three inputs. CanEditSectionData is captured at
            // creation time. The creator's name is looked up among project users by UserCreatedId
            // through FirstOrFormerUser. The final argument is always true.
            var photoVms = photos.Safe()
                                 .Select(photo => new DailyReportPhotoViewModel(photo,
                                                                                storageInfo, 
                                                                                CanEditSectionData, 
                                                                                usersInProject.Safe().FirstOrFormerUser(x => x.UserId == photo.UserCreatedId, photo.UserCreatedId)?.FullName, 
                                                                                true))
                                 .OrderByDescending(p => p.CreatedOn)
                                 .ToArray();
            
            // With no input photos, Photos is left untouched and no notifications fire.
            if (photoVms.None())
                return Array.Empty<DailyReportPhotoViewModel>();

            // Example: input ids A, B and C with Photos already holding B. Except yields A and C,
            // and the join below picks their view models, so only those two are inserted. If the
            // input holds the same new id twice, the join yields both view models with that id.
            var missingIds = photoVms.Select(p => p.Id).Except(Photos.Select(p => p.Id));
            var newPhotos = (from id in missingIds
                             from photo in photoVms
                             where photo.Id == id
                             select photo).ToList();
            
            // The new items are placed keyed by CreatedOn through InsertRangeSorted rather than
            // appended, and each insertion raises CollectionChanged for the Init handlers.
            Photos.InsertRangeSorted(newPhotos, p => p.CreatedOn);

            return photoVms;
        }

        /// <summary>
        /// Asks the matching photo to reload its image from the given cache path. An unknown id
        /// does nothing.
        /// </summary>
        public void RefreshPhoto(Guid photoId, string imageCachePath)
        {
            Photos.Safe().FirstOrDefault(p => p.Id == photoId)?.RefreshLocalImage(imageCachePath);
        }
        
        /// <summary>
        /// First attaches each supplied client document to the first DailyReportDocument with the
        /// same ProjectDocumentId. Supplied documents with no match are ignored. It then marks
        /// documents as loaded and builds view models from all of the entity's document rows.
        /// </summary>
        public void InitializeDocuments(StorageInfo storageInfo, User[] usersInProject, IEnumerable<LannoDor.Client.Entities.Document> documents, bool isWorkflowPinsEnabled = false)
        {
            foreach (var document in documents.Safe())
            {
                var dailyReportDoc = _source.Documents.Safe().FirstOrDefault(d => d.ProjectDocumentId == document.Id);
                if (dailyReportDoc != null)
                {
                    dailyReportDoc.LinkedDocument = document;
                }
            }
            
            _areDocumentsLoaded = true;
            InsertDocuments(storageInfo, usersInProject, _source.Documents, isWorkflowPinsEnabled);
        }

        /// <summary>
        /// Mirrors InsertPhotos: it builds view models, skips ids already in Documents, inserts the
        /// rest sorted by CreatedOn, and returns all of the built view models. Every one gets the
        /// same IsWorkflowPinsEnabled value and the CanEditSectionData value current at this
        /// moment.
        /// </summary>
        public DailyReportDocumentViewModel[] InsertDocuments(StorageInfo storageInfo, User[] usersInProject, DailyReportDocument[] documents, bool isWorkflowPinsEnabled = false)
        {
            var documentVms = documents.Safe()
                                 .Select(document => new DailyReportDocumentViewModel(document, 
                                    storageInfo, 
                                    CanEditSectionData) { IsWorkflowPinsEnabled = isWorkflowPinsEnabled })
                                 .OrderByDescending(p => p.CreatedOn)
                                 .ToArray();
            
            if (documentVms.None())
                return Array.Empty<DailyReportDocumentViewModel>();

            var missingIds = documentVms.Select(p => p.Id).Except(Documents.Select(p => p.Id));
            var newDocumentVms = (from id in missingIds
                                  from document in documentVms
                                  where document.Id == id
                                  select document).ToList();
            
            Documents.InsertRangeSorted(newDocumentVms, p => p.CreatedOn);
            return documentVms;
        }

        /// <summary>
        /// Only the existing view model whose Id matches is told to re-raise all of its properties.
        /// The passed-in instance itself is not stored, and an unknown id does nothing.
        /// </summary>
        public void RefreshDocument(IDocumentViewModel newDocument)
        {
            Documents.Safe().FirstOrDefault(p => p.Id == newDocument.Id)?.RaiseAllPropertiesChanged();
        }


        #region Deliveries

        /// <summary>
        /// Re-applies the constructor's delivery ordering, for example after an item's Time
        /// changes.
        /// </summary>
        public void SortDeliveries() => SortDeliveries(Deliveries);

        private void SortDeliveries(IEnumerable<DeliveryViewModel> deliveries)
        {
            // ToArray materializes the sorted order before Clear. The source sequence is the
            // Deliveries list itself, so a deferred query would read the list after it had been
            // emptied.
            var sortedDeliveries = deliveries
                                  .OrderBy(d => d.Time is { } x ? (DateTimeOffset)x : DateTimeOffset.MinValue)
                                  .ThenBy(d => d.DateCreated)
                                  .ToArray();

            // Clear and AddRange each raise CollectionChanged, so the delivery flags and IsStarted
            // are re-raised through Init's subscription.
            Deliveries.Clear();
            Deliveries.AddRange(sortedDeliveries);
        }

        #endregion
        
        #region Visitors

        public void SortVisitors() => SortVisitors(Visitors);

        /// <summary>
        /// Same pattern as SortDeliveries, with the constructor's three-level visitor ordering. The
        /// sorted array is built before Visitors is cleared, because the input is usually that same
        /// list.
        /// </summary>
        private void SortVisitors(IEnumerable<VisitorViewModel> visitors)
        {
            var sortedDeliveries = visitors
                                  .OrderBy(d => d.Arrival is { } x ? (DateTimeOffset)x : DateTimeOffset.MinValue)
                                  .ThenBy(d => d.Departure is { } x ? (DateTimeOffset)x : DateTimeOffset.MinValue.AddMinutes(1))
                                  .ThenBy(d => d.DateCreated)
                                  .ToArray();

            Visitors.Clear();
            Visitors.AddRange(sortedDeliveries);
        }

        #endregion

        /// <summary>
        /// The baseline is _source. Reporter and reviewer are compared by Id against the stored
        /// foreign keys. Weather, the item lists and comments are not part of this check. After
        /// ToDailyReport copies values into _source, this returns false until something is edited
        /// again.
        /// </summary>
        private bool InnerHasChanges()
        {
            return DateReport != _source.DateReport ||
                   Reporter?.Id != _source.ProjectUserReporterId ||
                   Reviewer?.Id != _source.ProjectUserReviewerId ||
                   WeatherComment != _source.WeatherComments ||
                   WorkforceIsNone != _source.WorkforceIsNone ||
                   WorkforceComment != _source.WorkforceComments ||
                   WorkforceIsNone != _source.WorkforceIsNone ||
                   EquipmentComment != _source.EquipmentComments ||
                   EquipmentIsNone != _source.EquipmentIsNone ||
                   PhotosIsNone != _source.PhotosIsNone ||
                   PhotosComment != _source.PhotosComments ||
                   DocumentsIsNone != _source.DocumentsIsNone ||
                   DocumentsComment != _source.DocumentsComments ||
                   ObservationsIsNone != _source.ObservationsIsNone ||
                   ObservationsComment != _source.ObservationsComments ||
                   HealthSafetyIsNone != _source.HealthSafetyIsNone ||
                   HealthSafetyComment != _source.HealthSafetyComments ||
                   VisitorsIsNone != _source.VisitorIsNone ||
                   VisitorsComment != _source.VisitorComments ||
                   DeliveryIsNone != _source.DeliveryIsNone ||
                   DeliveryComment != _source.DeliveriesComments;
        }

        /// <summary>
        /// Writes the edited scalars back into the wrapped entity and returns that same instance,
        /// not a copy. The item collections, Weather and general Comments are not written here.
        /// </summary>
        public DailyReport ToDailyReport()
        {
            _source.DateReport = DateReport;
            _source.ProjectUserReporter = Reporter;
            _source.ProjectUserReporterId = Reporter?.Id;
            _source.ProjectUserReviewer = Reviewer;
            _source.ProjectUserReviewerId = Reviewer?.Id;

            _source.WeatherComments = WeatherComment;

            _source.WorkforceIsNone = WorkforceIsNone;
            _source.WorkforceComments = WorkforceComment;
            _source.WorkforceIsNone = WorkforceIsNone;
            _source.EquipmentComments = EquipmentComment;
            _source.EquipmentIsNone = EquipmentIsNone;

            _source.PhotosIsNone = PhotosIsNone;
            _source.PhotosComments = PhotosComment;
            _source.DocumentsIsNone = DocumentsIsNone;
            _source.DocumentsComments = DocumentsComment;

            _source.ObservationsIsNone = ObservationsIsNone;
            _source.ObservationsComments = ObservationsComment;
            _source.HealthSafetyIsNone = HealthSafetyIsNone;
            _source.HealthSafetyComments = HealthSafetyComment;
            _source.VisitorIsNone = VisitorsIsNone;
            _source.VisitorComments = VisitorsComment;
            _source.DeliveryIsNone = DeliveryIsNone;
            _source.DeliveriesComments = DeliveryComment;

            // Because the returned object is _source itself, later edits to the returned entity
            // also shift the baseline used by HasChanges.
            return _source;
        }
        
        #region Dispose
        /// <summary>
        /// The public entry runs the shared disposal and suppresses finalization. A second call
        /// returns early through _isDisposed.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();
        
        /// <summary>
        /// Only the managed path releases anything. The composite disposal detaches each
        /// collection-change and property-change subscription that was added to _subscriptions in
        /// Init.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_isDisposed)
                return;

            if (disposing)
            {
                _subscriptions.Dispose();
            }

            _isDisposed = true;
        }
        #endregion
        
        #region Comments

        /// <summary>
        /// Replacing the list moves the CommentsCount handler. It is removed from the old list
        /// before the swap and attached to the current one afterwards. Assigning the same instance
        /// detaches and reattaches, so no second handler is added.
        /// </summary>
        public ObservableList<CommentViewModel> Comments
        {
            get => _comments;
            set
            {
                if (_comments != null)
                    _comments.CollectionChanged -= OnCommentsChanged;
                
                // CommentsCount is raised only when the reference actually changed. The handler on
                // the list covers later adds and removes.
                if (SetProperty(ref _comments, value))
                    RaisePropertyChanged(nameof(CommentsCount));
                
                if (_comments != null)
                    _comments.CollectionChanged += OnCommentsChanged;
            }
        }

        public int CommentsCount => Comments?.Count ?? 0;

        /// <summary>
        /// Any change to the comment list, such as the insert done by AddComment, updates the
        /// displayed count.
        /// </summary>
        private void OnCommentsChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => RaisePropertyChanged(nameof(CommentsCount));
        
        private string _commentText;
        /// <summary>
        /// Draft text for a new general comment, capped via Truncate(2000). On an actual change,
        /// the command's executable state and CanAddComment are both re-raised so the send button
        /// tracks the text.
        /// </summary>
        public string CommentText
        {
            get => _commentText;
            set
            {
                if (SetProperty(ref _commentText, value.Truncate(2000)))
                {
                    AddCommentCommand.RaiseCanExecuteChanged();
                    // RaisePropertyChanged returns a task here, and the setter does not wait for
                    // it.
                    RaisePropertyChanged(nameof(CanAddComment)).FireAndForget();
                }
            }
        }
        
        public string PlaceholderText => _textProvider.GetText("daily_report_comment_placeholder");
        
        public ICommand AddCommentCommand { get; set; }
        
        /// <summary>
        /// General comments are open to managers and to the report's reporter whatever the status,
        /// unlike section data.
        /// </summary>
        public bool CanEditGeneralComments => IsReportManager || IsReporter;
        
        /// <summary>
        /// Whitespace-only text does not count, matching the Trim in AddComment.
        /// </summary>
        public bool CanAddComment => !string.IsNullOrWhiteSpace(CommentText) && CanEditGeneralComments;
        
        /// <summary>
        /// Posts the trimmed draft to the service with no badge. On success it shows the returned
        /// comment and clears the draft. If the call throws, the list and the draft are left as
        /// they were.
        /// </summary>
        private async Task AddComment()
        {
            var comment = await _dailyReportService.CreateComment(ProjectId, Id, CommentText.Trim(), ProjectCommentBadge.None);

            // Inserting at index 0 keeps the newest-first order set up in the constructor. The
            // insert also raises CommentsCount through OnCommentsChanged.
            Comments.Insert(0, new CommentViewModel(comment, _currentUserId));
            // Clearing the draft goes through the setter, which re-evaluates AddCommentCommand and
            // disables it until new text is entered.
            CommentText = string.Empty;
        }
        #endregion
    }
}
