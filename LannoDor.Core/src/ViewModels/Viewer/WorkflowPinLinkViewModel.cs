/*
 * Lets the user link a pin annotation on a document page to an existing workflow of one type, or
 * start a new workflow from it. Prepare reads the project, type, annotation, pin location,
 * document and page from the navigation model. Initialize then loads the type and its workflows,
 * and the search text narrows them into FilteredWorkflows. Picking an item through
 * SelectWorkflowCommand enables linking, which creates the pin, updates and redraws the
 * annotation, then closes the screen. Cancel removes the annotation and closes, while creating a
 * new workflow closes and hands the pin details to the workflow detail screen.
 */
using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Client.Entities.Workflow;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Models.Navigation;
using Models.Navigation;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Workflows;
using LannoDor.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace LannoDor.Core.ViewModels.Viewer
{
    public class WorkflowPinLinkViewModel : BaseViewModel<WorkflowPinLinkNavModel>
    {
        private readonly IWorkflowService _workflowService;
        private readonly IAnnotationService _annotationService;
        private readonly IAnnotationManager _annotationManager;

        private Guid _projectId;
        private Guid _workflowTypeId;
        private Guid _annotationId;
        private Point _pinLocation;
        private Guid _documentId;
        private int _pageNumber;

        /// <summary>
        /// Stays null until LoadFilteredWorkflows finds a matching type, and string.Format then
        /// fills the placeholder with an empty string. The three text properties are raised after
        /// loading so bound views refresh.
        /// </summary>
        private WorkflowType _currentWfType;        
        public string WorkflowTypeName => _currentWfType?.NameSingular;
        public string TitleText => string.Format(Localize("workflow_pin_select_title"), _currentWfType?.NameSingular);
        public string CreateButtonText => string.Format(Localize("workflow_pin_create_button"), _currentWfType?.NameSingular);

        private ObservableCollection<WorkflowItemViewModel> _filteredWorkflows;
        public ObservableCollection<WorkflowItemViewModel> FilteredWorkflows
        {
            get => _filteredWorkflows;
            set => SetProperty(ref _filteredWorkflows, value, nameof(FilteredWorkflows));
        }

        private WorkflowItemViewModel _selectedWorkflow;
        public WorkflowItemViewModel SelectedWorkflow
        {
            get => _selectedWorkflow;
            set
            {
                // Only a real change re-raises the link command's can-execute state and CanLink,
                // which keeps the link button in step with the selection.
                if (SetProperty(ref _selectedWorkflow, value, nameof(SelectedWorkflow)))
                {
                    // LinkWorkflowCommand is assigned in InitCommands, so it can still be null if
                    // the selection changes before that.
                    LinkWorkflowCommand?.RaiseCanExecuteChanged();
                    RaisePropertyChanged(() => CanLink);
                }
            }
        }

        private string _searchText;
        public string SearchText
        {
            get => _searchText;
            set
            {
                // Each changed value re-runs the filter; FilterWorkflows does nothing until the
                // workflows have been loaded.
                if (SetProperty(ref _searchText, value, nameof(SearchText)))
                {
                    FilterWorkflows();
                }
            }
        }

        public bool CanLink => SelectedWorkflow != null;

        public ICommand CreateNewWorkflowCommand { get; private set; }
        public ICommand LinkWorkflowCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }

        /// <summary>
        /// Holds the full loaded list, and FilteredWorkflows is rebuilt from it on every filter
        /// pass.
        /// </summary>
        private List<WorkflowItemViewModel> _allWorkflows;
        private ICommand _selectWorkflowCommand;
        public ICommand SelectWorkflowCommand
        {
            get
            {
                // Created once, on first read. The previous item's IsSelected is cleared before
                // the new item is marked, so this command leaves one item flagged at a time.
                _selectWorkflowCommand ??= CommandFactory.CreateCommand<WorkflowItemViewModel>(
                    item =>
                    {                        
                        if (SelectedWorkflow != null)
                        {
                            SelectedWorkflow.IsSelected = false;
                        }

                        item.IsSelected = true;
                        SelectedWorkflow = item;
                    });

                return _selectWorkflowCommand;
            }
        }

        public WorkflowPinLinkViewModel(
            IWorkflowService workflowService, 
            IAnnotationService annotationService,
            IAnnotationManager annotationManager)
        {
            _workflowService = workflowService;
            _annotationService = annotationService;
            _annotationManager = annotationManager;
        }

        public override void Prepare(LegacyNavigationModel parameter)
        {
            // The ids are parsed with SafeToGuid, the pin location is deserialized into a Point,
            // and the page is parsed with SafeToInt.
            _projectId = parameter.Get("ProjectId", s => s.SafeToGuid());
            _workflowTypeId = parameter.Get("WorkflowTypeId", s => s.SafeToGuid());
            _annotationId = parameter.Get("AnnotationId", s => s.SafeToGuid());
            _pinLocation = parameter.Get("PinLocation", s => s.Deserialize<Point>());
            _documentId = parameter.Get("DocumentId", s => s.SafeToGuid());
            _pageNumber = parameter.Get("PageNumber", s => s.SafeToInt());
        }

        protected override void InitCommands()
        {
            base.InitCommands();

            CreateNewWorkflowCommand = CommandFactory.CreateAsyncCommand(CreateNewWorkflow);
            // Linking is enabled only while CanLink is true, that is, once a workflow is selected.
            LinkWorkflowCommand = CommandFactory.CreateAsyncCommand(LinkWorkflow, () => CanLink);
            CancelCommand = CommandFactory.CreateAsyncCommand(Cancel);
        }

        public async override Task Initialize()
        {
            await base.Initialize();
            await LoadFilteredWorkflows();
        }

        private async Task LoadFilteredWorkflows()
        {            
            // FirstOrDefault leaves the current type null when no type in the project has the
            // requested id.
            var wfTypes = await _workflowService.GetTypes(_projectId);
            _currentWfType = wfTypes.FirstOrDefault(t => t.Id == _workflowTypeId);

            var allWorkflows = await _workflowService.GetWorkflowsByType(_projectId, _workflowTypeId);
            // Keeps only non-deleted workflows whose type matches, highest number first, and wraps
            // each in an item view model. For example, numbers 3, 7 and 5 come out as 7, 5, 3.
            _allWorkflows = allWorkflows
                .Where(w => w.ProjectWorkflowTypeId == _workflowTypeId && !w.IsDeleted)
                .OrderByDescending(w => w.Number)
                .Select(w => new WorkflowItemViewModel(w))
                .ToList();

            // Applies any search text that was typed before loading finished.
            FilterWorkflows();

            await RaisePropertyChanged(nameof(WorkflowTypeName));
            await RaisePropertyChanged(nameof(TitleText));
            await RaisePropertyChanged(nameof(CreateButtonText));
        }

        private void FilterWorkflows()
        {
            if (_allWorkflows == null)
            {
                return;
            }

            var filtered = _allWorkflows.AsEnumerable();

            // A blank or whitespace-only search shows every loaded workflow.
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // Case-insensitive substring match on the name, displayed number or reference,
                // where a null field counts as no match. For example, the search "ab" matches the
                // name "Lab Test".
                var search = SearchText.ToLowerInvariant();
                filtered = filtered.Where(w =>
                    (w.Name?.ToLowerInvariant().Contains(search) ?? false) ||
                    (w.NumberDisplay?.ToLowerInvariant().Contains(search) ?? false) ||
                    (w.Reference?.ToLowerInvariant().Contains(search) ?? false));
            }

            // A new collection is assigned rather than edited in place, so the setter raises the
            // change for bound lists.
            FilteredWorkflows = new ObservableCollection<WorkflowItemViewModel>(filtered);
        }

        private async Task LinkWorkflow()
        {
            // Matches CanLink, so the command does nothing if it runs without a selection.
            if (SelectedWorkflow == null) return;

            // The pin is created on the selected workflow's id with the document, page, location
            // and annotation id, before the annotation itself is updated.
            await _workflowService.CreateWorkflowPin(
                _projectId,
                SelectedWorkflow.Id,
                _documentId,
                _pageNumber,
                _pinLocation,
                null,
                _annotationId);

            // Update the annotation to show as linked
            await RefreshAnnotation();

            await NavigationService.Close(this);
        }

        private async Task CreateNewWorkflow()
        {
            try
            {
                Logger.Log(LogLevel.Info, $"Creating new {_currentWfType?.Prefix} from document pin");
                
                // This screen is closed before navigating, so the workflow detail screen opens in
                // its place. A failure in either step is logged and shown as a generic alert.
                await NavigationService.Close(this);

                // Navigate to workflow creation with pin info
                await NavigationService.Navigate<WorkflowDetailViewModel, WorkflowNavModel>(
                    new WorkflowNavModel
                    {
                        ProjectId = _projectId,
                        WorkflowId = null,
                        WorkflowTypeId = _workflowTypeId,
                        PinAnnotationId = _annotationId,
                        PinDocumentId = _documentId,
                        PinPageNumber = _pageNumber,
                        PinLocation = _pinLocation
                    });
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, $"Error navigating to workflow creation: {ex.Message}", ex);
                await AsyncAlert.ShowSystem(Localize("error"), Localize("generic_error_message"), Localize("ok"));
            }
        }

        private async Task Cancel()
        {
            // Remove the temporary annotation
            var annotation = _annotationService.FindAnnotation(_annotationId);
            // Cancelling discards the pin annotation before the screen closes, so no unlinked pin
            // is left on the page.
            _annotationService.RemoveAnnotation(annotation, true);
            await NavigationService.Close(this);
        }

        private async Task RefreshAnnotation()
        {
            var annotation = _annotationService.FindAnnotation(_annotationId);
            // If the annotation can't be found, the update is skipped and linking still closes the
            // screen.
            if (annotation != null)
            {
                await _annotationService.UpdateWorkflowPinAnnotation(annotation, SelectedWorkflow.Id);

                // Clears the popup and temporary flags and unselects the annotation, then redraws
                // it in its manager context so it shows as linked.
                annotation.IsPopupShown = false;
                annotation.IsTemporary = false;
                annotation.SetState(AnnotationState.Unselected, false);

                _annotationManager.Draw(annotation.Id, annotation.AnnotationManagerContextId, true);
            }
        }
    }
}
