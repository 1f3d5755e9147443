/*
 * Backs the modal that creates a daily report or edits the date, reporter and reviewer of an
 * existing one. Prepare reads the navigation parameters; Initialize then loads the project, then
 * its users, then either the report being edited or the list of existing reports, and finally
 * preselects the reporter. Dropdown selections are resolved to project users through
 * FirstOrFormerUser, and those resolved users are what CreateDailyReport and UpdateDailyReport
 * send to the service. The report date is changed through a separate date picker, whose answer
 * comes back as a DateUpdateMessage on the messenger.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Core.ViewModels.DailyReports.Entities;
using LannoDor.Database.Entities;
using User = LannoDor.Database.Entities.User;
using LannoDor.Core.Messages;
using Models.Navigation;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages.DailyReports;
using LannoDor.Core.Models;
using LannoDor.Core.Models.Calendar;
using LannoDor.Core.ViewModelsContext;

namespace LannoDor.Core.ViewModels.DailyReports.Modals;

public class CreateOrEditDailyReportViewModel : BaseViewModel<Guid>
{
    private DailyReportViewModel _dailyReport;
    private DateTimeOffset _reportDate;
    /// <summary>
    /// Project user resolved from SelectedReporter. The create and update paths read this rather
    /// than the dropdown item.
    /// </summary>
    private User _selectedReporterProjectUser;
    private IDropdownItem _selectedReporter;
    private User _selectedReviewerProjectUser;
    private IDropdownItem _selectedReviewer;
    private DropDownItem _selectedExistingReport;
    private bool _isEditingReportDetails;
    /// <summary>
    /// Kept so the date subscription can be disposed once the picker reports back.
    /// </summary>
    private MvxSubscriptionToken _dateUpdatedMessageToken;

    private Project _project;
    private Guid _projectId;
    private Guid _dailyReportId;

    private IEnumerable<User> _projectUsers;

    public DailyReportViewModel DailyReport
    {
        get => _dailyReport;
        set => SetProperty(ref _dailyReport, value);
    }

    public DateTimeOffset ReportDate
    {
        get => _reportDate;
        set
        {
            // Creation is only allowed for dates inside the project range, so the command is
            // re-evaluated on every date change.
            if (SetProperty(ref _reportDate, value))
            {
                CreateDailyReportCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public IDropdownItem SelectedReporter
    {
        get => _selectedReporter;
        set
        {
            if (SetProperty(ref _selectedReporter, value))
            {
                // The lookup reads _projectUsers, so a non-null item is resolved against the users
                // loaded by LoadUsers.
                _selectedReporterProjectUser = _selectedReporter != null
                    ? _projectUsers.FirstOrFormerUser(pu => pu.UserId == _selectedReporter.Id, _selectedReporter.Id)
                    : null;
                RaisePropertyChanged(nameof(IsReporterSameAsReviewer));
            }
        }
    }

    public IDropdownItem SelectedReviewer
    {
        get => _selectedReviewer;
        set
        {
            if (SetProperty(ref _selectedReviewer, value))
            {
                _selectedReviewerProjectUser = _selectedReviewer != null
                    ? _projectUsers.FirstOrFormerUser(pu => pu.UserId == _selectedReviewer.Id, _selectedReviewer.Id)
                    : null;
                RaisePropertyChanged(nameof(IsReporterSameAsReviewer));
            }
        }
    }

    public DropDownItem SelectedExistingReport
    {
        get => _selectedExistingReport;
        set => SetProperty(ref _selectedExistingReport, value);
    }

    public ObservableCollection<UserDropdownItem> Reporters { get; } = new();
    public ObservableCollection<UserDropdownItem> Reviewers { get; } = new();
    public ObservableCollection<DropDownItem> ExistingReports { get; } = new();

    public bool IsEditingReportDetails
    {
        get => _isEditingReportDetails;
        set => SetProperty(ref _isEditingReportDetails, value);
    }

    /// <summary>
    /// False when neither user is selected. When only one is selected, a Guid is compared with
    /// null, which also gives false. When both are selected, the result is true only if the ids
    /// match.
    /// </summary>
    public bool IsReporterSameAsReviewer => (_selectedReporter != null || _selectedReviewer != null)
                                            && _selectedReporter?.Id == _selectedReviewer?.Id;

    /// <summary>
    /// When creating, the date is always editable. When editing, the report decides, and a missing
    /// report counts as not editable.
    /// </summary>
    public bool CanEditReportDate => !IsEditingReportDetails || (DailyReport?.CanEditReportDate ?? false);

    /// <summary>
    /// When creating, only a daily-report manager may pick the reporter. When editing, the report's
    /// own flag decides.
    /// </summary>
    public bool CanEditReporter => (!IsEditingReportDetails && ProjectRole.IsDailyReportManager()) 
                                   || (DailyReport?.CanEditReporter ?? false);

    public bool CanEditReviewer => !IsEditingReportDetails || (DailyReport?.CanEditReviewer ?? false);

    public ICommand DismissCommand { get; private set; }
    public ICommand ReportDateCommand { get; private set; }
    public ICommand CreateDailyReportCommand { get; private set; }
    public ICommand SaveDailyReportCommand { get; private set; }

    /// <summary>
    /// Falls back to None until Initialize has loaded the project, so the role checks fail closed
    /// before then.
    /// </summary>
    private ProjectRole ProjectRole => _project?.ProjectRole ?? ProjectRole.None;
    private readonly IProjectService _projectService;
    private readonly IDailyReportService _dailyReportService;
    private readonly IContextManager _contextManager;

    public CreateOrEditDailyReportViewModel(
        IProjectService projectService,
        IDailyReportService dailyReportService,
        IContextManager contextManager)
    {
        _projectService = projectService;
        _dailyReportService = dailyReportService;
        _contextManager = contextManager;
        Init();
    }

    private void Init()
    {
        // The three Can* properties are computed from IsEditingReportDetails and DailyReport, so a
        // change to either raises change notifications for all three.
        Observable.Merge(ObservePropertyChanged(nameof(IsEditingReportDetails)),
                ObservePropertyChanged(nameof(DailyReport)))
            .Subscribe(_ => RaiseDropdownEnabledPropertiesChanged())
            .DisposeWith(Subscriptions);
    }

    private void RaiseDropdownEnabledPropertiesChanged()
    {
        RaisePropertyChanged(nameof(CanEditReporter));
        RaisePropertyChanged(nameof(CanEditReviewer));
        RaisePropertyChanged(nameof(CanEditReportDate));
    }

    public override void Prepare(LegacyNavigationModel parameter)
    {
        // The "reportDate" parameter is parsed with DateTimeOffset.Parse, so a malformed value
        // throws here.
        ReportDate = parameter.Get("reportDate", DateTimeOffset.Parse);
        IsEditingReportDetails = parameter.Get("canEdit", c => c.SafeToBool());
        // Routes through the Guid overload so that base.Prepare also receives the project id.
        Prepare(parameter.Get("projectId", p => p.SafeToGuid()));
        // The "id" parameter is read only in edit mode, so _dailyReportId stays empty when
        // creating.
        if (IsEditingReportDetails)
        {
            _dailyReportId = parameter.Get("id", i => i.SafeToGuid());
        }
    }

    public override void Prepare(Guid projectId)
    {
        base.Prepare(projectId);
        _projectId = projectId;
    }

    public override async Task Initialize()
    {
        await base.Initialize();
        // The project must be loaded first, because LoadUsers checks ProjectRole, and the user
        // lookups below need _projectUsers.
        _project = await _projectService.GetSimpleProject(_projectId);
        await LoadUsers();
        if (IsEditingReportDetails)
        {
            // The report comes from the context manager's cache, not from the service.
            DailyReport = _contextManager.DailyReports.Get(_dailyReportId);
            if (DailyReport.HasReviewer)
            {
                var reviewer = _projectUsers.FirstOrFormerUser(u => u.UserId == DailyReport.Reviewer.UserId,
                    DailyReport.Reviewer.UserId);
                SelectedReviewer = new UserDropdownItem
                {
                    Id = reviewer.UserId,
                    Name = reviewer.FullName,
                    IsActive = reviewer.IsActive,
                };
            }
        }
        else
        {
            // In create mode the existing reports are listed in date order. Each listed entity
            // also has its Reporter and Reviewer replaced with the resolved project user.
            ExistingReports.AddRange(_contextManager.DailyReports.List()
                .OrderBy(dr => dr.DateReport)
                .Select(dr =>
                {
                    if (dr.Reporter != null)
                    {
                        dr.Reporter = _projectUsers.FirstOrFormerUser(pu => pu.UserId == dr.Reporter.UserId, dr.Reporter.UserId).ToProjectUser();
                    }
                    if (dr.Reviewer != null)
                    {
                        dr.Reviewer = _projectUsers.FirstOrFormerUser(pu => pu.UserId == dr.Reviewer.UserId, dr.Reviewer.UserId).ToProjectUser();
                    }
                    return new DropDownItem
                    {
                        Id = dr.Id,
                        Name = dr.Name,
                        IsActive = dr.IsActive,
                    };
                }).ToArray());
        }
        // An edited report keeps its stored reporter. A new report defaults to the signed-in
        // account. If no id is available, no reporter is preselected.
        var reporterId = IsEditingReportDetails ? DailyReport.Reporter?.UserId : AccountService.Account?.Id;
        if (reporterId != null)
        {
            var reporter = _projectUsers.FirstOrFormerUser(u => u.UserId == reporterId, reporterId.Value);
            SelectedReporter = new UserDropdownItem
            {
                Id = reporter.UserId,
                Name = reporter.FullName,
                IsActive = reporter.IsActive,
            };
        }

        // _project was null when these were last evaluated, so the command and the Can* flags are
        // refreshed now that it is loaded.
        CreateDailyReportCommand.RaiseCanExecuteChanged();
        RaiseDropdownEnabledPropertiesChanged();
    }

    protected override void InitCommands()
    {
        base.InitCommands();
        DismissCommand = CommandFactory.CreateAsyncCommand(Dismiss);
        ReportDateCommand = CommandFactory.CreateCommand(OnReportDateSelected);
        CreateDailyReportCommand = CommandFactory.CreateAsyncCommand(CreateDailyReport, CanCreateDailyReport);
        SaveDailyReportCommand = CommandFactory.CreateAsyncCommand(UpdateDailyReport);
    }

    private async Task LoadUsers()
    {
        _projectUsers = (await _projectService.GetUsers(_projectId, false, true, false)).ToArray();
        foreach (var pu in _projectUsers)
        {
            // IsActive is overwritten per user: users whose role lacks daily-report access become
            // inactive. GetReviewers and GetReporters rely on this.
            pu.IsActive = pu.ProjectRole.HasDailyReportsAccess();
        }

        // If the current user's role lacks access, _projectUsers is still filled for lookups, but
        // both dropdowns stay empty.
        if (!ProjectRole.HasDailyReportsAccess())
        {
            return;
        }
        var reviewers = GetReviewers();
        var reporters = GetReporters();

        Reviewers.AddRange(GetUsersForDropDown(reviewers));
        Reporters.AddRange(GetUsersForDropDown(reporters));
    }

    public IEnumerable<User> GetReviewers()
    {
        // Either the project user is a DailyReportManager or is shown as having no role (inactive)
        return _projectUsers.Where(u => u.ProjectRole.IsDailyReportManager() || !u.IsActive);
    }

    /// <summary>
    /// A manager may pick any user with access or any inactive user. A collaborator may pick only
    /// themselves. Every other role gets an empty list.
    /// </summary>
    public IEnumerable<User> GetReporters()
    {
        if (ProjectRole.IsDailyReportManager())
        {
            // Can assign anyone with a DailyReports access role or an Inactive Role
            return _projectUsers.Where(u => u.ProjectRole.HasDailyReportsAccess() || !u.IsActive);
        }

        if (ProjectRole.IsDailyReportCollaborator())
        {
            var accountId = AccountService.Account.Id;
            return _projectUsers.Safe().Where(u => u.UserId == accountId);
        }

        return new List<User>();
    }

    private static IEnumerable<UserDropdownItem> GetUsersForDropDown(IEnumerable<User> users)
    {
        return users.Select(pu => new UserDropdownItem
        {
            Id = pu.UserId,
            Name = pu.FullName,
            IsActive = pu.IsActive,
        });
    }
    
    private async Task CreateDailyReport()
    {
        // The create call is started before the modals close and awaited afterwards. If it throws,
        // the exception surfaces after the modals are already gone.
        var createTask = _dailyReportService.Create(
            _projectId,
            ReportDate,
            _selectedReporterProjectUser?.ToProjectUser(),
            _selectedReviewerProjectUser?.ToProjectUser(),
            SelectedExistingReport?.Id);
        await CloseAllModal();

        var dailyReport = await createTask;

        // The detail view for the new report opens first, and then DailyReportCreatedMessage is
        // published with its id.
        await ShowViewModelAsync<DailyReportDetailViewModel, Guid>(dailyReport.Id);
        _messenger.Publish(new DailyReportCreatedMessage(this, dailyReport.Id));
    }
    
    private async Task UpdateDailyReport()
    {
        // The selections are written into DailyReport first, so that HasChanges can compare them.
        // The service is called, and RefreshReportMessage published, only when something changed.
        // The modals close in either case.
        DailyReport.DateReport = ReportDate;
        DailyReport.Reporter = _selectedReporterProjectUser?.ToProjectUser();
        DailyReport.Reviewer = _selectedReviewerProjectUser?.ToProjectUser();
        if (DailyReport.HasChanges)
        {
            await _dailyReportService.Update(DailyReport.ToDailyReport());
            _messenger.Publish(new RefreshReportMessage(this));
        }
        await CloseAllModal();
    }
    
    private void SubscribeToSelectDateUpdates()
    {
        _dateUpdatedMessageToken =
            _messenger.Subscribe<DateUpdateMessage>(msg =>
                OnDateUpdated(msg.SelectedDate));
    }
    
    /// <summary>
    /// A fresh subscription is made on every tap, before the picker opens. The picker gets the
    /// current date and the project bounds.
    /// </summary>
    private void OnReportDateSelected()
    {
        SubscribeToSelectDateUpdates();
        ShowViewModel<DailyReportSelectDateViewModel, ReportDateModel>(new ReportDateModel
        {
            ReportDate = ReportDate,
            StartDate = _project.StartDate,
            EndDate = _project.EndDate,
        });
    }

    private bool CanCreateDailyReport()
    {
        if (_project == null)
        {
            return false;
        }

        // A missing start or end leaves that side unbounded. For example, a project with a start
        // but no end accepts any date on or after the start. Both bounds are inclusive.
        var projectStart = _project.StartDate ?? DateTimeOffset.MinValue;
        var projectEnd = _project.EndDate ?? DateTimeOffset.MaxValue;

        return ReportDate >= projectStart && ReportDate <= projectEnd;
    }

    private void OnDateUpdated(DateTimeOffset selectedDate)
    {
        // Disposing the token makes the subscription one-shot, even when no date is chosen.
        _dateUpdatedMessageToken?.Dispose();
        if (selectedDate.Date == DateTime.MinValue) // No date selected
        {
            return;
        }
        ReportDate = selectedDate;
    }
    
    private Task Dismiss()
    {
        return CloseAllModal();
    }
}
