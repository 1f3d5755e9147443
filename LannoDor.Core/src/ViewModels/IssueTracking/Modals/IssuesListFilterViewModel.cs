/*
 * Drives the issue-list filter dialog, with IsDocumentsView false. Three "only" toggles each push
 * their value to IssueTrackingService and trigger a recount of active filters in
 * IssuesFilterService. RefreshItems reads the project's annotation filter settings, refreshes the
 * calling IssuesViewModel and persists the filters. The close button reads "back" and closes just
 * the open filter while one is active; otherwise it closes the dialog.
 */
using System.Reactive.Disposables;
using System.Windows.Input;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;

namespace LannoDor.Core.ViewModels.IssueTracking.Modals
{
    public class IssuesListFilterViewModel : IssuesFilterViewModel, IHasCallingViewModel<IssuesViewModel>
    {
        private readonly IProjectService _projectService;
        private readonly SerialDisposable _assigneeSubscription;
        private bool _showAssignedToMeOnly;
        private bool _showCreatedByMeOnly;
        private bool _showFlaggedOnly;

        protected override bool IsDocumentsView => false;

        public IssuesListFilterViewModel(
                IIssueTrackingService issueTrackingService,
                IIssuesFilterService issuesFilterService,
                IAnnotationService annotationService,
                IProjectService projectService)
            : base(issueTrackingService, issuesFilterService, annotationService)
        {
            _projectService = projectService;
            _assigneeSubscription = new SerialDisposable();
            // The serial subscription is tied to Subscriptions, so it is disposed together with
            // the view model's other subscriptions.
            _assigneeSubscription.DisposeWith(Subscriptions);
        }

        public override async Task Initialize()
        {
            // ProjectId is assigned before base.Initialize so that it is already set when the base
            // initialization runs.
            ProjectId = IssueTrackingService.CurrentProjectId;
            await base.Initialize();
        }

        private void UpdateNbSelected()
        {
            IssuesFilterService.UpdateNbFilters();
        }

        public bool ShowAssignedToMeOnly
        {
            get => _showAssignedToMeOnly;
            set
            {
                // The service call and the recount happen only when SetProperty reports a change.
                // Assigning the current value again does nothing.
                if (SetProperty(ref _showAssignedToMeOnly, value))
                {
                    IssueTrackingService.SetShowAssignedToMeOnly(value);
                    UpdateNbSelected();
                }
            }
        }

        public bool ShowCreatedByMeOnly
        {
            get => _showCreatedByMeOnly;
            set
            {
                if (SetProperty(ref _showCreatedByMeOnly, value))
                {
                    IssueTrackingService.SetShowCreatedByMeOnly(value);
                    UpdateNbSelected();
                }
            }
        }

        public bool ShowFlaggedOnly
        {
            get => _showFlaggedOnly;
            set
            {
                if (SetProperty(ref _showFlaggedOnly, value))
                {
                    IssueTrackingService.SetShowFlaggedOnly(value);
                    UpdateNbSelected();
                }
            }
        }

        /// <summary>
        /// This value is computed on every read. RefreshIssueFilterProperties raises its change
        /// notification so the label can switch between "back" and "close".
        /// </summary>
        public string CloseButtonTitle => IssuesFilterService.IssueFilterActive ? Localize("back") : Localize("close");

        public ICommand ClearAllFiltersCommand
        {
            get;
            private set;
        }

        public ICommand CloseFilterCommand
        {
            get;
            private set;
        }

        public IssuesViewModel CallingViewModel
        {
            get;
            set;
        }

        protected override void InitCommands()
        {
            base.InitCommands();

            ClearAllFiltersCommand = CommandFactory.CreateAsyncCommand(ClearAllFilters);
            CloseFilterCommand = CommandFactory.CreateCommand(CloseFilters);
        }

        private void CloseFilters()
        {
            if (IssuesFilterService.IssueFilterActive)
            {
                // While a filter is active, the close button closes only that filter and leaves
                // the dialog open.
                CloseFilter();
                return;
            }

            Close(null);
        }

        protected override async Task ClearAllFilters()
        {
            await base.ClearAllFilters();
            // Each setter below reaches the service only when its toggle's value actually changes.
            ShowAssignedToMeOnly = false;
            ShowCreatedByMeOnly = false;
            ShowFlaggedOnly = false;
            // The toggles start off in a new dialog, so setting them may change nothing; the
            // service's own filters are cleared here.
            IssueTrackingService.ClearPersistentFilters();
            IssueTrackingService.FilterBySingleIssueId(null);
            // The active-filter count is recomputed once, after every filter has been cleared.
            UpdateNbSelected();
        }

        protected override async Task RefreshItems()
        {
            ProjectSettings settings = await _projectService.GetSettings(ProjectId);

            AnnotationFilterSettings filters = settings?.AnnotationFilterSettings;
            // If the settings or the filter settings are missing, both flags fall back to false.
            bool hideAll = filters?.HideAll ?? false;
            bool onlyMine = filters?.HideAllExceptMine ?? false;
            // The calling list is refreshed before the filters are persisted. The null-conditional
            // call lets this run even when no caller is attached.
            CallingViewModel?.RefreshItems();
            await IssuesFilterService.PersistFilters(ProjectId, hideAll, onlyMine);
        }

        protected override void RefreshIssueFilterProperties()
        {
            RaisePropertyChanged(nameof(CloseButtonTitle));
        }
    }
}
