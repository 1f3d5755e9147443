/*
 * Shows the annotation service's non-default measure groups as a list of item view models in a
 * popover, in read, edit or assign mode. Start loads the list on a background thread, then keeps
 * it in step with the service by handling add and remove notifications from its group collection.
 * The Add and Export commands stay disabled until that load has finished. Tapping a group either
 * moves the selected annotations into it (assign mode) or toggles it as the group for new
 * annotations. Layout events from every item are relayed through GroupLayoutChanged, and all
 * handler teardown is collected in Subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using LannoDor.Core.DownloadCacheEx;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.ViewModels.Editor;
using LannoDor.Database.Entities;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using Models.Navigation;
using LannoDor.Client;
using LannoDor.Core.Services;
using LannoDor.Core.Services.Entities;

namespace LannoDor.Core.ViewModels.Viewer.Popovers
{
    public class MeasureGroupsViewModel : BaseViewModel, IHasCallingViewModel<DocumentViewerViewModel>, ICurrentDocumentProvider
    {
        public new static string StaticContext = "MeasureGroupsViewModel";
        public override string Context => StaticContext;
        /// <summary>
        /// Raised with the item as sender when any item expands or collapses, changes height, gains
        /// its first or loses its last measure, or changes its strokes count.
        /// </summary>
        public event EventHandler GroupLayoutChanged;
        public DocumentViewerViewModel CallingViewModel { get; set; }

        private MeasureGroupMode _currentMode;
        public MeasureGroupMode CurrentMode
        {
            get { return _currentMode; }
            set
            {
                // Work runs only on a real change. It refreshes ToggleEdit's can-execute (disabled
                // in Assign), raises the three mode flags and pushes the mode to the service. So a
                // mode received back from the service's observable in Start that equals the
                // current one triggers nothing further.
                if (SetProperty(ref _currentMode, value))
                {
                    ToggleEditCommand.RaiseCanExecuteChanged();
                    RaisePropertyChanged(() => IsReadMode);
                    RaisePropertyChanged(() => IsEditMode);
                    RaisePropertyChanged(() => IsAssignMode);
                    _annotationService.CurrentMeasureGroupMode = value;
                }
            }
        }

        /// <summary>
        /// Filled by Prepare and serialized again when the layer manager is opened, so ManageLayer
        /// relies on Prepare having run.
        /// </summary>
        private List<User> _userInProject;

        public bool IsReadMode => CurrentMode == MeasureGroupMode.Read;

        public bool IsEditMode => CurrentMode == MeasureGroupMode.Edit;

        public bool IsAssignMode => CurrentMode == MeasureGroupMode.Assign;

        /// <summary>
        /// False when the list is empty. The list is assigned in the constructor, so the null
        /// branch only guards. The property is raised by hand after each change to the list.
        /// </summary>
        public bool HasGroupsToEdit => MeasureGroups?.Any() ?? false;

        /// <summary>
        /// Created once. It is refilled in bulk by InitMeasureGroups and then changed one item at a
        /// time by AddMeasureGroupItem and the collection handler.
        /// </summary>
        public MvvmCross.ViewModels.MvxObservableCollection<MeasureGroupItemViewModel> MeasureGroups { get; }

        public ICommand ToggleExpandGroupCommand { get; private set; }
        public ICommand ToggleEditCommand { get; private set; }
        public ICommand SelectGroupCommand { get; private set; }
        public ICommand AddCommand { get; private set; }
        public ICommand ExportCommand { get; private set; }

        private readonly IAnnotationService _annotationService;
        private readonly IAsyncAlert _asyncAlert;
        private readonly IExportService _exportService;
        private readonly ApplicationService _applicationService;
        private readonly ILannoDorFileDownloadCache _downloadCache;
        private readonly IFileManager _fileManager;

        public MeasureGroupsViewModel(
            IAnnotationService annotationService,
            IAsyncAlert asyncAlert,
            IExportService exportService,
            ApplicationService applicationService,
            ILannoDorFileDownloadCache downloadCache,
            IFileManager fileManager)
        {
            _annotationService = annotationService;
            _asyncAlert = asyncAlert;
            _exportService = exportService;
            _applicationService = applicationService;
            _downloadCache = downloadCache;
            _fileManager = fileManager;

            MeasureGroups = new MvvmCross.ViewModels.MvxObservableCollection<MeasureGroupItemViewModel>();
        }

        /// <summary>
        /// Set at the end of the background load in Start, and read by the can-execute checks of
        /// AddCommand and ExportCommand.
        /// </summary>
        private bool _initCompleted = false;

        public override void Prepare(LegacyNavigationModel parameter)
        {
            // Reads the "usersInProject" entry of the navigation parameter as a serialized user
            // list.
            _userInProject = parameter.Get("usersInProject", s => s.Deserialize<List<User>>());
        }

        protected override void InitCommands()
        {
            base.InitCommands();

            ToggleExpandGroupCommand = CommandFactory.CreateCommand<MeasureGroupItemViewModel>(ToggleExpand);
            // Cannot run in Assign mode. The CurrentMode setter re-raises can-execute whenever the
            // mode changes.
            ToggleEditCommand = CommandFactory.CreateCommand(() => ToggleEdit(), () => CurrentMode != MeasureGroupMode.Assign);
            SelectGroupCommand = CommandFactory.CreateCommand<MeasureGroupItemViewModel>(SelectGroup);
            AddCommand = CommandFactory.CreateAsyncCommand(AddGroup, () => _initCompleted);
            ExportCommand = CommandFactory.CreateAsyncCommand<object>(ExportCsv, _ => _initCompleted);
        }

        public override void Start()
        {
            base.Start();

            // Init Measure Groups on a background thread to not block the UI while the view is loading
            Task.Run(() =>
            {
                // The handler is hooked only after the initial snapshot. AddMeasureGroupItem skips
                // ids already in the list, so a group seen both ways is not added twice.
                InitMeasureGroups();
                _annotationService.MeasureGroups.CollectionChanged += MeasureGroups_CollectionChanged;
                // Registering the unhook in Subscriptions ties the service event's lifetime to
                // this view model's subscription disposal.
                Subscriptions.Add(System.Reactive.Disposables.Disposable.Create(() =>
                    _annotationService.MeasureGroups.CollectionChanged -= MeasureGroups_CollectionChanged));

                _initCompleted = true;

                // The commands were created with the flag false, so can-execute must be re-queried
                // now that loading is done.
                AddCommand.RaiseCanExecuteChanged();
                ExportCommand.RaiseCanExecuteChanged();
            }).FireAndForget();

            // Assign is chosen when the service is already changing an annotation's measure group,
            // otherwise Read. This runs on the calling thread while the list may still be loading.
            CurrentMode = _annotationService.Mode == EditionMode.ChangingMeasureGroup ? MeasureGroupMode.Assign : MeasureGroupMode.Read;

            // Keeps CurrentMode following later mode changes published by the annotation service.
            this.SubscribeWithPersistence(_annotationService.GetAndObserveMeasureGroupMode(), mg => CurrentMode = mg);
        }

        /// <summary>
        /// Fulfils ICurrentDocumentProvider by forwarding to the calling viewer, and returns null
        /// when none is set.
        /// </summary>
        public LannoDor.Client.Entities.Document GetDocument()
        {
            return CallingViewModel?.GetDocument();
        }

        private void InitMeasureGroups()
        {
            // The default group is dropped and the rest are sorted by name. For example, groups
            // "B", default, "A" become items [A, B].
            var groups = _annotationService.MeasureGroups
                .Where(it => !it.IsDefault)
                .OrderBy(it => it.Name)
                .Select(CreateMeasureGroupItemVM)
                .ToArray();
            MeasureGroups.ReplaceWith(groups);
            RaisePropertyChanged(() => HasGroupsToEdit);

            // Re-marks the group the service reports as selected. If the selected id is null or
            // the default group's, no item is marked.
            var selectedGroup = MeasureGroups.FirstOrDefault(it => it.Id == _annotationService.SelectedMeasureGroupId);
            if (selectedGroup != null)
            {
                selectedGroup.Selected = true;
            }
        }

        /// <summary>
        /// Each item gets this view model's ToggleExpand, SelectGroup and ManageLayer as callbacks
        /// and is started before use. Its five layout events are relayed, and their unhooking plus
        /// the item's disposal run when Subscriptions are disposed.
        /// </summary>
        private MeasureGroupItemViewModel CreateMeasureGroupItemVM(Editor.MeasureGroupViewModel group)
        {
            var vm = new MeasureGroupItemViewModel(group, ToggleExpand, SelectGroup, ManageLayer);
            vm.Start();

            vm.IsExpandedChanged += OnGroupLayoutChanged;
            vm.HeightChanged += OnGroupLayoutChanged;
            vm.FirstMeasureAdded += OnGroupLayoutChanged;
            vm.LastMeasureDeleted += OnGroupLayoutChanged;
            vm.StrokesCountChanged += OnGroupLayoutChanged;

            Subscriptions.Add(System.Reactive.Disposables.Disposable.Create(() =>
            {
                vm.IsExpandedChanged -= OnGroupLayoutChanged;
                vm.HeightChanged -= OnGroupLayoutChanged;
                vm.FirstMeasureAdded -= OnGroupLayoutChanged;
                vm.LastMeasureDeleted -= OnGroupLayoutChanged;
                vm.StrokesCountChanged -= OnGroupLayoutChanged;

                vm.Dispose();
            }));

            return vm;
        }

        /// <summary>
        /// While the service is changing measure groups, a tap reassigns the selected annotations.
        /// Otherwise it acts only when no annotation tool is selected, and is ignored in any other
        /// state.
        /// </summary>
        private void SelectGroup(MeasureGroupItemViewModel measureGroupViewModel)
        {
            if (_annotationService.Mode == EditionMode.ChangingMeasureGroup)
            {
                InnerSelectGroupForChangingMeasure(measureGroupViewModel);
            }
            else if (_annotationService.AnnotationSelectedState == AnnotationToolState.Unselected)
            {
                InnerSelectGroup(measureGroupViewModel);
            }
        }

        private void InnerSelectGroup(MeasureGroupItemViewModel measureGroupViewModel)
        {
            // Only the owner can make a group the target for new annotations. Tapping a group
            // owned by someone else just clears its selection and collapses it.
            if (measureGroupViewModel.IsOwner)
            {
                // Toggle case
                if (measureGroupViewModel.Selected)
                {
                    // Disable selection for Addition of Annotation
                    _annotationService.SetSelectedMeasureGroup(null);
                    measureGroupViewModel.Selected = false;
                }
                else
                {
                    // Selecting one group deselects and collapses every other, so at most one item
                    // is selected.
                    _annotationService.SetSelectedMeasureGroup(measureGroupViewModel.Id);
                    measureGroupViewModel.Selected = true;

                    foreach (var g in MeasureGroups.Where(it => it.Id != measureGroupViewModel.Id))
                    {
                        g.Selected = false;
                        g.IsExpanded = false;
                    }
                }
            }
            else
            {
                measureGroupViewModel.Selected = false;
                measureGroupViewModel.IsExpanded = false;
            }
        }

        private void Expand(MeasureGroupItemViewModel measureGroupViewModel)
        {
            foreach (var mg in MeasureGroups)
            {
                mg.IsExpanded = mg == measureGroupViewModel;
            }
        }

        private void InnerSelectGroupForChangingMeasure(MeasureGroupItemViewModel measureGroupViewModel)
        {
            // For a group owned by someone else, an alert names the group and its owner's full
            // name from the viewer's UsersInProject, or "N/A" if the owner is not found. The alert
            // is not awaited.
            if (!measureGroupViewModel.IsOwner)
            {
                var group = measureGroupViewModel.MeasureGroup;
                var owner = CallingViewModel.UsersInProject.FirstOrDefault(x => x.UserId == group.OwnerId);
                _asyncAlert.ShowSystem(
                    string.Format(Localize("measure_group_ispublic"), group.Name),
                    string.Format(Localize("measure_group_ispublic_message"), owner?.FullName ?? "N/A"),
                    Localize("ok"),
                    null).FireAndForget();
            }
            else
            {
                _annotationService.ChangeSelectedAnnotationsToMeasureGroup(measureGroupViewModel.Id);
            }
        }

        /// <summary>
        /// Keeps at most one item expanded. If A is expanded and B is tapped, B opens and A closes.
        /// Tapping A again while it is open leaves none expanded.
        /// </summary>
        private void ToggleExpand(MeasureGroupItemViewModel measureGroupViewModel)
        {
            var currentlyExpanded = MeasureGroups.FirstOrDefault(it => it.IsExpanded);
            if (measureGroupViewModel.IsExpanded)
            {
                measureGroupViewModel.IsExpanded = false;
            }
            else
            {
                measureGroupViewModel.IsExpanded = true;

                if (currentlyExpanded != null)
                {
                    currentlyExpanded.IsExpanded = false;
                }
            }
        }

        private void ManageLayer(MeasureGroupItemViewModel measureGroupViewModel)
        {
            // The edition mode is switched before the layer popover opens. The popover receives
            // the serialized users, project id, the group's layer id and the group id.
            _annotationService.Mode = EditionMode.ChangingAnnotationLayerForMeasureGroup;
            this.ShowInPopoverViewModel<ManageLayersViewModel>(StaticContext, (
                _userInProject.Serialize(),
                CallingViewModel.DocumentItemViewModel.Document.ProjectId,
                measureGroupViewModel.LayerId,
                measureGroupViewModel.Id
                ));
        }

        private async Task AddGroup()
        {
            var name = await _asyncAlert.Prompt(Localize("measure_group_new_title"), Localize("measure_group_new_message"), Localize("ok"), Localize("cancel"));
            // A cancelled prompt, or an empty or whitespace-only name, creates nothing.
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            var measureGroupVM = _annotationService.CreateAnnotationGroup(
                CallingViewModel.DocumentItemViewModel.Document.ProjectId,
                CallingViewModel.DocumentItemViewModel.GetId(),
                name
            );

            // The new group is added to the list at once, at the end rather than in name order. If
            // the service's collection later reports the same group, its id is already present and
            // it is skipped.
            AddMeasureGroupItem(measureGroupVM);

            await RaisePropertyChanged(() => HasGroupsToEdit);
        }

        private async Task ExportCsv(object view)
        {
            // The CSV is built from the items now in the list, turned into bytes with a preamble,
            // and named after the document, e.g. "Floor 2" becomes "Floor 2.csv".
            var csv = _exportService.ExportMeasureGroupsToCsv(MeasureGroups);
            var content = _exportService.GetBytesWithPreamble(csv);
            var sheetName = CallingViewModel.DocumentItemViewModel.GetName();
            var fileName = $"{sheetName}.csv";
            if (DeviceInfo.IsWPF())
            {
                // On WPF the user chooses between saving the file, the first button, and emailing
                // it. Other platforms write a temporary file and open the share popover anchored
                // to the passed view.
                var saveAs = await _asyncAlert.ShowSystem(
                    Localize("measuregroup_export_title"),
                    Localize("share_save_or_email"),
                    Localize("share_save_file"),
                    Localize("share_email"));

                if (saveAs)
                {
                    await DeviceInfo.SaveFileAs(content, fileName, FileType.Csv);
                }
                else
                {
                    await SendEmailCsv(sheetName, fileName, content);
                }
            }
            else
            {
                ShareCsv(view, fileName, content);
            }
        }

        private Task SendEmailCsv(string sheetName, string fileName, byte[] content)
        {
            // The subject is formatted with the sheet name. "loading_please_wait" is passed on as
            // a key, not localized here.
            return _applicationService.SendEmail(
                string.Format(Localize("measuregroup_mailsubject"), sheetName),
                Localize("measuregroup_mailbody"),
                content,
                fileName,
                "loading_please_wait",
                FileType.Csv);
        }

        private void ShareCsv(object view, string fileName, byte[] content)
        {
            var filepath = _downloadCache.GetShareCacheTempFileName(fileName);

            _fileManager.SaveFile(filepath, content);
            ShowShareFilePopoverViewModel(view, filepath, fileName, FileType.Csv);
        }

        /// <summary>
        /// Flips between Edit and Read. The Assign guard repeats what the command's can-execute
        /// already blocks.
        /// </summary>
        private void ToggleEdit()
        {
            if (CurrentMode == MeasureGroupMode.Assign)
            {
                // this button is hidden in this mode
                return;
            }

            if (CurrentMode == MeasureGroupMode.Edit)
            {
                CurrentMode = MeasureGroupMode.Read;
            }
            else
            {
                CurrentMode = MeasureGroupMode.Edit;
            }

            // On leaving Edit mode, any item with its color selector open is closed by running
            // that item's toggle command.
            if (CurrentMode != MeasureGroupMode.Edit)
            {
                foreach (var item in MeasureGroups.Where(x => x.ColorSelectorVisible))
                {
                    item.ToggleColorCommand.ExecuteIfPossible();
                }
            }
        }

        private void AddMeasureGroupItem(Editor.MeasureGroupViewModel group)
        {
            // Default groups and ids already in the list are skipped, so the initial load,
            // AddGroup and collection events cannot create duplicates.
            if (group.IsDefault || MeasureGroups.Any(it => it.Id == group.Id))
            {
                return;
            }

            MeasureGroups.Add(CreateMeasureGroupItemVM(group));
        }

        private void MeasureGroups_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Add and Remove are handled. Replace, Move and Reset notifications change
            // nothing here.
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (var group in e.NewItems.Safe().OfType<Editor.MeasureGroupViewModel>())
                {
                    AddMeasureGroupItem(group);
                }

                RaisePropertyChanged(() => HasGroupsToEdit);
            }

            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                // Removal matches by id, and ids with no matching item, such as the default
                // group's, are skipped.
                foreach (var annotationGroupId in e.OldItems.Safe().OfType<Editor.MeasureGroupViewModel>().Select(it => it.Id))
                {
                    var measureGroupItemVM = MeasureGroups.FirstOrDefault(it => it.Id == annotationGroupId);
                    if (measureGroupItemVM != null)
                    {
                        MeasureGroups.Remove(measureGroupItemVM);
                    }
                }

                RaisePropertyChanged(() => HasGroupsToEdit);
            }
        }

        private void OnGroupLayoutChanged(object sender, EventArgs e)
        {
            // Re-raised with the original item as sender, so listeners can tell which group
            // changed.
            GroupLayoutChanged?.Invoke(sender, e);
        }
    }
}
