/*
 * Builds the pin choices for a popover shown at a given point: an Issue entry first, then the
 * current project's active workflow types in creation order. Picking an entry hands it to the
 * calling viewer, which is then asked to close the menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Models.Navigation;
using MvvmCross.Commands;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;

namespace LannoDor.Core.ViewModels.Viewer.Popovers
{
    /// <summary>
    /// The Issue entry is marked by IsIssue true and an empty Id. Workflow entries carry their
    /// workflow type's id.
    /// </summary>
    public class PinMenuItem
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string IconName { get; set; }
        public bool IsIssue { get; set; }
    }

    public class PinMenuViewModel : BaseViewModel, IHasCallingViewModel<DocumentViewerViewModel>
    {
        public new static string StaticContext = "PinMenuViewModel";
        public override string Context => StaticContext;
        public DocumentViewerViewModel CallingViewModel { get; set; }
        /// <summary>
        /// Starts at (0, 0) and is replaced by Prepare with the deserialized "location" parameter.
        /// </summary>
        public Point Location { get; set; } = new Point(0, 0);

        private readonly IWorkflowService _workflowService;
        private readonly IProjectBrowseService _projectBrowseService;

        private List<PinMenuItem> _pinMenuItems;
        public List<PinMenuItem> PinMenuItems
        {
            get => _pinMenuItems;
            set => SetProperty(ref _pinMenuItems, value);
        }

        public PinMenuViewModel(IWorkflowService workflowService, IProjectBrowseService projectBrowseService)
        {
            _workflowService = workflowService;
            _projectBrowseService = projectBrowseService;
        }

        public override void ViewClosed()
        {
            base.ViewClosed();

            // However the popover is dismissed, the viewer is told the pin menu is no longer
            // visible.
            CallingViewModel.SetPinMenuViewHidden();
        }

        public override void Prepare(LegacyNavigationModel parameter)
        {
            base.Prepare(parameter);

            Location = parameter.Get("location", x => x.Deserialize<Point>());
        }

        public override async Task Initialize()
        {
            await base.Initialize();
            // Items are loaded during Initialize, so PinMenuItems stays null until the workflow
            // types have arrived.
            await LoadMenuItems();
        }

        private async Task LoadMenuItems()
        {
            var projectId = _projectBrowseService.GetCurrentProjectId();
            var items = new List<PinMenuItem>();

            items.Add(new PinMenuItem
            {
                Id = Guid.Empty,
                Name = "Issue",
                IconName = "icon_issue",
                IsIssue = true
            });

#pragma warning disable CA1849
            // With no current project, the types are requested for Guid.Empty.
            var workflowTypes = await _workflowService.GetTypes(projectId ?? Guid.Empty);
#pragma warning restore CA1849
            // Types are ordered by creation date, and deleted or disabled ones are dropped.
            foreach (var type in workflowTypes
                .OrderBy(w => w.DateCreated)
                .Where(t => !t.IsDeleted && !t.IsDisabled))
            {
                items.Add(new PinMenuItem
                {
                    Id = type.Id,
                    Name = type.NameSingular,
                    IconName = type.IsReadOnly
                        ? "icon_workflow_" + type.NameSingular.Replace(" ", "_").ToLower()
                        : "icon_workflow",
                    IsIssue = false
                });
            }

            // Assigning the whole list at once raises a single change notification for the menu.
            PinMenuItems = items;
        }

        private ICommand _pinItemSelected;
        public ICommand PinItemSelected
        {
            // Created on first access and cached. The selection is passed to the viewer before it
            // is asked to close the menu.
            get => _pinItemSelected ?? (_pinItemSelected = new MvxCommand<PinMenuItem>(item =>
            {
                CallingViewModel.HandlePinMenuSelection(item);
                CallingViewModel.ClosePinMenu();
            }));
        }
    }
}
