/*
 * Keeps a popover list of count groups in step with the annotation service's CountGroups
 * collection and lets the user create, select, recolor, re-layer and export them. StartAsync
 * builds one CountItemViewModel per group, then keeps their Count and CountInfo current through
 * three service streams and a CollectionChanged handler. Each handler finds its item by group Id.
 * New groups are created through the service rather than added to AnnotationGroups here. Export
 * turns the current items into CSV, which is saved or emailed on WPF and shared as a temporary
 * file elsewhere.
 */
using Diacritics.Extensions;
using Models.Navigation;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.DownloadCacheEx;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Database.Entities;
using LannoDor.Logging;
using LannoDor.Settings;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace LannoDor.Core.ViewModels.Viewer.Popovers
{
    public class CountViewModel : BaseViewModel, IHasCallingViewModel<DocumentViewerViewModel>, ICurrentDocumentProvider
    {
        /// <summary>
        /// Context key this popover passes when opening child popovers, such as the layer manager.
        /// </summary>
        public const string StaticContext = nameof(CountViewModel);
        readonly IAnnotationService _annotationService;
        readonly IExportService _exportService;
        readonly IAsyncAlert _asyncAlert;
        readonly ApplicationService _applicationService;
        readonly ILannoDorFileDownloadCache _downloadCache;
        readonly IFileManager _fileManager;

        public DocumentViewerViewModel CallingViewModel { get; set; }

        /// <summary>
        /// One item per count group, in display order; the bound view reads IsListVisible from this
        /// list.
        /// </summary>
        public ObservableList<CountItemViewModel> AnnotationGroups
        {
            get { return _annotationGroups; }
            set { SetProperty(ref _annotationGroups, value); }
        }

        private ObservableList<CountItemViewModel> _annotationGroups = new ObservableList<CountItemViewModel>();

        /// <summary>
        /// Users passed in through Prepare; they are only serialized again for the layer manager
        /// popover.
        /// </summary>
        List<User> _userInProject = new();

        public CountViewModel(IAnnotationService annotationService, IExportService exportService, IAsyncAlert asyncAlert,
            ApplicationService applicationService, ILannoDorFileDownloadCache downloadCache, IFileManager fileManager)
        {
            _annotationService = annotationService;
            _exportService = exportService;
            _asyncAlert = asyncAlert;
            _applicationService = applicationService;
            _downloadCache = downloadCache;
            _fileManager = fileManager;
        }

        public override async Task StartAsync()
        {
            _annotationService.UnselectAnnotationFilterIfNeeded(true);

            // Groups with no OriginalCreatedOn sort as DateTimeOffset.MinValue, so they come
            // before every dated group. An item starts selected when its Id matches the service's
            // current count selection.
            var groups = _annotationService.CountGroups.OrderBy(g => g.CountInfo.OriginalCreatedOn ?? DateTimeOffset.MinValue)
                .Select(group =>
            {
                var countInfo = group.Data.Deserialize<Count>();
                var countVm = new CountItemViewModel(group, countInfo)
                {
                    ManageLayerAction = ManageLayerAction,
                    SelectAction = SelectCountGroup,
                    Selected = _annotationService.SelectedCountViewModel?.AnnotationGroup?.Id == group.Id
                };
                return countVm;
            }).ToArray();

            // Items are added before their counts load, so the list shows at once and each count
            // is filled in afterwards.
            AnnotationGroups.AddRange(groups);

            foreach (var group in groups)
            {
                // Counts load one group at a time, with 0 given as the default.
                group.Count = await _annotationService.GetCountForGroup(group.AnnotationGroup.Id).SafeOrDefault(0);
            }

            // Applies incremental changes: a delta of -2 on a count of 5 gives 3. Updates for
            // groups not in the list are ignored.
            SubscribeWithPersistence(_annotationService.ObserveCountUpdated(), groupChanged =>
            {
                var group = AnnotationGroups.FirstOrDefault(ci => ci.AnnotationGroup.Id == groupChanged.GroupId);
                if (group == null)
                    return;
                group.Count += groupChanged.Delta;
            });

            SubscribeWithPersistence(_annotationService.CountInfoUpdated(), countInfo =>
            {
                var group = AnnotationGroups.FirstOrDefault(group => group.AnnotationGroup.Id == countInfo.Id);
                if (group == null)
                    return;
                group.CountInfo = countInfo.Data.Deserialize<Count>();
            });

            // Any general change triggers a full recount without waiting for it.
            SubscribeWithPersistence(_annotationService.ObserveCountsChanged(), _ => RecountGroups().FireAndForget());

            _annotationService.CountGroups.CollectionChanged += CountGroups_CollectionChanged;

            // Wraps the unsubscribe in a disposable tied to Subscriptions, so the handler is
            // detached together with the stream subscriptions.
            Disposable.Create(() => { _annotationService.CountGroups.CollectionChanged -= CountGroups_CollectionChanged; })
                .DisposeWith(Subscriptions);
        }

        /// <summary>
        /// Refreshes every count. Each group passes its current count as the default instead of 0.
        /// </summary>
        async Task RecountGroups()
        {
            // Iterates a snapshot, because the list can change during the awaits.
            foreach (var group in AnnotationGroups.ToArray())
            {
                group.Count = await _annotationService.GetCountForGroup(group.AnnotationGroup.Id).SafeOrDefault(group.Count);
            }
        }

        public override void Prepare(LegacyNavigationModel parameter)
        {
            // Reads the "usersInProject" navigation value, deserialized as a list of users.
            _userInProject = parameter.Get("usersInProject", u => u.Deserialize<List<User>>());
        }

        public override void ViewWillDisappear()
        {
            base.ViewWillDisappear();
            // Closes the color picker popover opened from this list, so it does not outlive it.
            Close(SelectCountColorViewModel.StaticContext);
        }

        /// <summary>
        /// Mirrors changes to the service collection in AnnotationGroups. Reset, Remove and Add are
        /// dispatched to the main thread without waiting. Replace updates existing items in place.
        /// Other actions change nothing, but the visibility notification below still runs.
        /// </summary>
        private async void CountGroups_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                base.Dispatcher.ExecuteOnMainThreadAsync(() => AnnotationGroups.Clear()).FireAndForget();
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                // Matches items whose AnnotationGroup object is among the removed ones, so this
                // relies on the same instances being held.
                var toDelete = AnnotationGroups
                    .Where(g => e.OldItems.Contains(g.AnnotationGroup))
                    .ToArray();
                base.Dispatcher.ExecuteOnMainThreadAsync(() => AnnotationGroups.RemoveRange(toDelete)).FireAndForget();
            }
            else if (e.Action == NotifyCollectionChangedAction.Replace)
            {
                // Replacement keeps the existing item, and so its count and selection, and swaps
                // in the new group and its decoded Count data.
                foreach (var annotationGroup in e.NewItems.OfType<AnnotationGroup>())
                {
                    var countItem = AnnotationGroups.FirstOrDefault(c => c.AnnotationGroup.Id == annotationGroup.Id);
                    if (countItem == null)
                        continue;
                    countItem.AnnotationGroup = annotationGroup;
                    countItem.CountInfo = annotationGroup.Data.Deserialize<Count>();
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Add)
            {
                // Each new item's count is fetched concurrently, and all are added together once
                // every fetch has finished. New items start unselected.
                var toAddTasks = e.NewItems.OfType<AnnotationGroup>()
                    .Select(async group =>
                    {
                        var countInfo = group.Data.Deserialize<Count>();

                        var count = await _annotationService.GetCountForGroup(group.Id).SafeOrDefault(0);
                        var countVm = new CountItemViewModel(group, countInfo)
                        {
                            ManageLayerAction = ManageLayerAction,
                            SelectAction = SelectCountGroup,
                            Count = count
                        };
                        return countVm;
                    });

                var toAdd = await Task.WhenAll(toAddTasks);

                base.Dispatcher.ExecuteOnMainThreadAsync(() => AnnotationGroups.AddRange(toAdd)).FireAndForget();
            }

            // The list may have become empty or non-empty, which changes both the list visibility
            // and whether edit mode can be toggled.
            await RaisePropertyChanged(() => IsListVisible);
            ToggleEditCommand.RaiseCanExecuteChanged();
        }

        public bool IsListVisible => AnnotationGroups.Any();

        public ICommand AddCommand => _addCommand ??= new MvxAsyncCommand(ExecuteAddCountGroup);

        private ICommand _addCommand;

        public ICommand ExportCommand => _exportCommand ??= new MvxAsyncCommand<object>(ExecuteExport);

        private ICommand _exportCommand;

        private async Task ExecuteAddCountGroup()
        {
            var name = await _asyncAlert.Prompt(Localize("count_new_count_group_title"), Localize("count_new_count_group_message"), Localize("ok"), Localize("cancel"));

            // A null, empty or whitespace-only name from the prompt leaves everything unchanged.
            if (!string.IsNullOrWhiteSpace(name))
            {
                // Uses the first value the selected-color stream emits.
                var color = await _annotationService.GetAndObserveSelectedColor().Take(1);

                var angle = CallingViewModel.DocumentItemViewModel.Document.Rotation;
                var newGroup = new AnnotationGroup()
                {
                    Id = Guid.NewGuid(),
                    GroupName = name,
                    DocumentId = CallingViewModel.DocumentItemViewModel.GetId(),
                    ProjectId = CallingViewModel.DocumentItemViewModel.Document.ProjectId,
                    GroupColor = color.ToInt(),
                    GroupType = AnnotationGroupType.Count,
                    IsActive = true
                };

                // At 90° or 270° the default size is swapped from 100×50 to 50×100, matching the
                // document's rotation.
                var isRotatedByNinetyDegrees = angle == 90 || angle == 270;

                var layer = _annotationService.SelectedLayer;
                // New groups are never placed on the public default layer; the private default is
                // used instead.
                if (layer.IsPublicDefault)
                    layer = _annotationService.GetPrivateDefault();

                var countContainer = new Count()
                {
                    Type = CountType.ExcludeAreaCount,
                    DefaultSize = new Size(isRotatedByNinetyDegrees ? 50 : 100, isRotatedByNinetyDegrees ? 100 : 50),
                    OriginalCreatedOn = DateTimeOffset.Now
                };

                // The group is stored against the layer's ConnectedWithLayerId, not the layer's
                // own Id.
                newGroup.LayerId = layer.Layer.ConnectedWithLayerId;
                newGroup.OwnerId = CurrentAccount.Id;
                newGroup.Data = countContainer.Serialize();
                // Saved without waiting; AnnotationGroups is not touched here.
                _annotationService.AddOrUpdateCountGroupAndItsAnnotations(newGroup).FireAndForget();
            }
        }

        private async Task ExecuteExport(object view)
        {
            var countToCsv = _exportService.ExportCountToCsv(AnnotationGroups.ToList());
            // The CSV starts with the sheet name and revision, then a blank line, then the
            // exported rows.
            var csvContent = CallingViewModel.DocumentItemViewModel.SheetNameAndRevision + Environment.NewLine +
                             Environment.NewLine + countToCsv;
            var content = _exportService.GetBytesWithPreamble(csvContent);

            var sheetName = CallingViewModel.DocumentItemViewModel.GetName();
            var fileName = sheetName + ".csv";

            if (DeviceInfo.IsWPF())
            {
                // On WPF a true answer from the system dialog saves the file and any other answer
                // emails it.
                var saveAs = await _asyncAlert.ShowSystem(Localize("count_export_title"), Localize("share_save_or_email"), Localize("share_save_file"), Localize("share_email"));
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
                // Other platforms share a temporary file instead.
                ShareCsv(view, fileName, content);
            }
        }

        private Task SendEmailCsv(string sheetName, string fileName, byte[] content)
        {
            return _applicationService.SendEmail(
                string.Format(Localize("count_mailsubject"), sheetName),
                Localize("count_mailbody"),
                content,
                fileName,
                "loading_please_wait",
                FileType.Csv
            );
        }

        /// <summary>
        /// Writes the bytes to a temp path in the download cache's share area, then opens the share
        /// popover on that path.
        /// </summary>
        private void ShareCsv(object view, string fileName, byte[] content)
        {
            var filePath = _downloadCache.GetShareCacheTempFileName(fileName);
            _fileManager.SaveFile(filePath, content);

            ShowShareFilePopoverViewModel(view, filePath, fileName, FileType.Csv);
        }

        /// <summary>
        /// Makes one count group the single selection for this list and for the annotation service.
        /// </summary>
        private void SelectCountGroup(CountItemViewModel viewModel)
        {
            var layerId = viewModel.AnnotationGroup.LayerId;
            var layer = _annotationService.AllLayers.FirstOrDefault(l => l.Id == layerId);

            // Only the owner's groups can be selected. Others return before the layer or any
            // selection changes.
            if (!viewModel.IsOwner)
                return;

            // A hidden layer is shown so the selected count is visible. If no layer has this Id,
            // nothing is changed.
            if (layer?.IsVisible == false)
            {
                layer.IsVisible = true;
            }

            foreach (var count in AnnotationGroups)
            {
                count.Selected = false;
            }

            viewModel.Selected = true;

            _annotationService.SetSelectedCountViewModel(viewModel);
        }

        private bool _isEditMode = false;

        /// <summary>
        /// The setter raises CanExecuteChanged because the toggle command's condition reads this
        /// property.
        /// </summary>
        public bool IsEditMode
        {
            get { return _isEditMode; }
            set
            {
                SetProperty(ref _isEditMode, value);
                ToggleEditCommand.RaiseCanExecuteChanged();
            }
        }

        private void ToggleEdit()
        {
            IsEditMode = !IsEditMode;

            // Only leaving edit mode does more: any open color selector is closed by running its
            // toggle command.
            if (IsEditMode)
                return;

            foreach (var countGroup in AnnotationGroups.Where(x => x.ColorSelectorVisible))
                countGroup.ToggleColorCommand.ExecuteIfPossible();
        }

        /// <summary>
        /// Puts the annotation service in the layer-changing mode for counts before opening the
        /// layer manager with this group's layer and Id.
        /// </summary>
        public void ManageLayerAction(CountItemViewModel countGroup)
        {
            _annotationService.Mode = EditionMode.ChangingAnnotationLayerForCount;
            ShowInPopoverViewModel<ManageLayersViewModel>(StaticContext, new
            {
                usersInProject = _userInProject.Serialize(),
                projectId = CallingViewModel.DocumentItemViewModel.Document.ProjectId,
                layerId = countGroup.AnnotationGroup.LayerId,
                annotationGroupId = countGroup.AnnotationGroup.Id
            });
        }

        /// <summary>
        /// Stays enabled in edit mode even once the list is empty, so edit mode can still be left.
        /// </summary>
        public IMvxCommand ToggleEditCommand => _toggleEditCommand ??= new MvxCommand(ToggleEdit, () => IsListVisible || IsEditMode);
        private IMvxCommand _toggleEditCommand;

        public ICommand SelectCountGroupCommand => _selectCountGroupCommand ??= new MvxCommand<CountItemViewModel>(SelectCountGroup);
        private ICommand _selectCountGroupCommand;

        /// <summary>
        /// Returns null when no calling view model is set.
        /// </summary>
        public Document GetDocument() => CallingViewModel?.GetDocument();
    }
}
