/*
 * Keeps one measure group row in a viewer popover in step with the annotation service, and holds
 * that group's measures. The constructor subscribes to measure added, deleted and group-changed
 * streams, and Start loads the group's existing measures. From then on, AddMeasure and
 * DeleteMeasure keep Measures, the per-measure event hooks and the selection subscriptions in line
 * with each other. Child height, stroke-count and selection changes are forwarded as the item's
 * own events or cause the row to expand. Disposing the item closes an open color selector and ends
 * every subscription in one CompositeDisposable.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.PresentationHints;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Core.ViewModels.Editor;

namespace LannoDor.Core.ViewModels.Viewer.Popovers
{
    public class MeasureGroupItemViewModel : SelectableItemViewModel, IDisposable
    {
        public event EventHandler IsExpandedChanged;
        public event EventHandler HeightChanged;
        public event EventHandler FirstMeasureAdded;
        public event EventHandler LastMeasureDeleted;
        public event EventHandler StrokesCountChanged;

        /// <summary>
        /// Owns the service stream subscriptions, each selection subscription and the delegates
        /// that unhook child events, so Dispose tears all of them down together.
        /// </summary>
        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();
        /// <summary>
        /// Maps each measure to its selection subscription so DeleteMeasure can take that one
        /// subscription out of _subscriptions without touching the rest.
        /// </summary>
        private readonly ConcurrentDictionary<MeasureViewModel, IDisposable> _selectionSubscriptions = new ConcurrentDictionary<MeasureViewModel, IDisposable>();
        private readonly Action<MeasureGroupItemViewModel> _toggleExpandAction;
        private readonly Action<MeasureGroupItemViewModel> _selectGroupAction;
        private readonly Action<MeasureGroupItemViewModel> _manageLayerAction;
        private readonly AccountService _accountService;
        private readonly IAnnotationService _annotationService;
        private readonly IAnnotationManager _annotationManager;
        private readonly IAsyncAlert _asyncAlert;
        private readonly IMvxLanguageBinder _localize;

        private bool _isExpanded;

        public MeasureGroupViewModel MeasureGroup { get; }

        public Guid Id => MeasureGroup.Id;

        public Guid LayerId => MeasureGroup.LayerId;

        public string Name => MeasureGroup.Name;

        public Color Color => MeasureGroup.Color;

        /// <summary>
        /// Ownership is decided by comparing the group's owner id with the signed-in account's id.
        /// </summary>
        public bool IsOwner => MeasureGroup.OwnerId == _accountService.Account.Id;

        /// <summary>
        /// Gates the delete, rename, manage-layer and both color commands: non-owners may use them
        /// only when the service allows editing other users' groups.
        /// </summary>
        public bool CanEdit => IsOwner || _annotationService.CanEditOtherGroups;

        public MvxObservableCollection<MeasureViewModel> Measures { get; }

        /// <summary>
        /// Tracks whether this item opened the color popover, so ToggleColor knows which way to
        /// flip and Dispose knows whether to close it.
        /// </summary>
        public bool ColorSelectorVisible { get; set; }

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                // The event fires only when SetProperty reports a real change, so assigning the
                // current value raises nothing.
                if (SetProperty(ref _isExpanded, value, nameof(IsExpanded)))
                {
                    IsExpandedChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Both content flags are computed from Measures, so every method that adds or removes
        /// measures raises change notifications for both.
        /// </summary>
        public bool HasContent => Measures.Count > 0;

        public bool HasNoContent => Measures.Count == 0;

        public ICommand ToggleExpandCommand { get; private set; }

        public ICommand ToggleColorCommand { get; private set; }

        public ICommand ManageLayerCommand { get; private set; }

        public ICommand RenameGroupCommand { get; private set; }

        public ICommand SelectGroupCommand { get; private set; }

        public ICommand DeleteCommand { get; private set; }

        public ICommand ChangeColorCommand { get; private set; }

        public ICommand SelectMeasureCommand { get; private set; }

        public MeasureGroupItemViewModel(MeasureGroupViewModel measureGroup, Action<MeasureGroupItemViewModel> toggleExpandAction,
                                         Action<MeasureGroupItemViewModel> selectGroupAction, Action<MeasureGroupItemViewModel> manageLayerAction)
        {
            MeasureGroup = measureGroup;
            _toggleExpandAction = toggleExpandAction;
            _selectGroupAction = selectGroupAction;
            _manageLayerAction = manageLayerAction;
            _accountService = Mvx.IoCProvider.Resolve<AccountService>();
            _annotationService = Mvx.IoCProvider.Resolve<IAnnotationService>();
            _annotationManager = Mvx.IoCProvider.Resolve<IAnnotationManager>();
            _asyncAlert = Mvx.IoCProvider.Resolve<IAsyncAlert>();
            _localize= Mvx.IoCProvider.Resolve<IMvxLanguageBinder>();
            Measures = new MvxObservableCollection<MeasureViewModel>();

            // These subscriptions are live from construction, before Start loads the existing
            // measures. Added and regrouped annotations pass through AddMeasure, which skips
            // duplicates, so overlap with the initial load does not double-list a measure.
            _annotationService.ObserveMeasureAnnotationAdded()
                              .Subscribe(AddMeasure)
                              .DisposeWith(_subscriptions);

            _annotationService.ObserveMeasureAnnotationDeleted()
                              .Subscribe(DeleteMeasure)
                              .DisposeWith(_subscriptions);

            _annotationService.ObserveMeasureAnnotationGroupChanged()
                              .Subscribe(UpdateGroup)
                              .DisposeWith(_subscriptions);
        }

        protected override void InitCommands()
        {
            base.InitCommands();

            DeleteCommand = CommandFactory.CreateAsyncCommand(Delete, () => CanEdit);

            SelectGroupCommand = CommandFactory.CreateCommand(() => _selectGroupAction(this));

            RenameGroupCommand = CommandFactory.CreateAsyncCommand(Rename, () => CanEdit);

            ManageLayerCommand = CommandFactory.CreateCommand(() => _manageLayerAction(this), () => CanEdit);

            ToggleExpandCommand = CommandFactory.CreateCommand(() => _toggleExpandAction(this));

            // The object argument is the view the color popover is anchored to.
            ToggleColorCommand = CommandFactory.CreateCommand<object>(ToggleColor, (_) => CanEdit);

            ChangeColorCommand = CommandFactory.CreateCommand<Color>(Changecolor, (_) => CanEdit);

            // The parameter is expected to be a MeasureViewModel; SelectMeasure ignores anything
            // else.
            SelectMeasureCommand = CommandFactory.CreateCommand<object>(SelectMeasure);
        }

        public override void Start()
        {
            base.Start();
            // Measures are loaded only here, so the list stays empty until the item is started.
            InitMeasures();
        }

        public void Dispose()
        {
            if (ColorSelectorVisible)
            {
                // Goes through the command so its CanEdit check and the presentation change both
                // apply when the popover is closed.
                ToggleColorCommand.ExecuteIfPossible(null);
            }

            // Disposing the composite also runs the unhook delegates added in InitMeasures and
            // AddMeasure.
            _subscriptions.Dispose();
        }

        private async Task Delete()
        {
            var result = await _asyncAlert.ShowSystem(_localize.GetText("measure_group_delete_title"),
                                                      string.Format(_localize.GetText("measure_group_delete_message"), Name),
                                                      _localize.GetText("delete"),
                                                      _localize.GetText("no"));

            // A declined confirmation leaves the group untouched.
            if (!result)
            {
                return;
            }

            // Nothing is removed locally; the item reacts only to what the service then reports.
            await _annotationService.DeleteMeasureGroup(MeasureGroup.Id);
        }

        private async Task Rename()
        {
            var newName = await _asyncAlert.Prompt(_localize.GetText("measure_group_name"),
                                                   string.Empty,
                                                   _localize.GetText("ok"),
                                                   _localize.GetText("cancel"),
                                                   prefilledValue: Name);

            // Cancel and an empty entry both arrive as null or empty and leave the name as it was.
            if (string.IsNullOrEmpty(newName))
            {
                return;
            }

            MeasureGroup.AnnotationGroup.GroupName = newName;
            // The save is not awaited, so the Name notification goes out straight after the local
            // change, whether or not the save succeeds.
            _annotationService.AddOrUpdateMeasureGroup(MeasureGroup)
                              .FireAndForget();

            await RaisePropertyChanged(nameof(Name));
        }

        private void ToggleColor(object originalView)
        {
            ColorSelectorVisible = !ColorSelectorVisible;
            if (ColorSelectorVisible)
            {
                // Any open color popover for that context is closed first, so only one is shown at
                // a time.
                NavigationService.ChangePresentation(new MvxCloseContextPresentationHint(SelectMeasureGroupColorViewModel.StaticContext));
                OpenColorSelector(originalView);
            }
            else
            {
                NavigationService.ChangePresentation(new MvxCloseContextPresentationHint(SelectMeasureGroupColorViewModel.StaticContext));
            }
        }

        private void InitMeasures()
        {
            // The initial set is filtered on Group and a non-null Measure, while AddMeasure later
            // filters on MeasureGroup.
            var annotations = _annotationService.TouchableMeasures
                                                .Where(a => a.Group?.Id == Id && a.Measure is not null)
                                                .ToArray();

            // Area measures whose pixel area is still 0 have a pixel count requested so their area
            // can be filled in.
            foreach (var annotation in annotations.Where(it => it.IsAreaMeasure && it.Measure.AreaInPixels == 0))
            {
                _annotationManager.CountPixelsForArea(default, annotation.Id, annotation.AnnotationManagerContextId);
            }

            // ToArray forces the Do step, so the height and stroke handlers are attached exactly
            // once per measure.
            var measures = annotations.Select(a => a.Measure)
                                      .Do(m =>
                                      {
                                          m.HeightChanged += OnChildHeightChanged;
                                          m.StrokesCountChanged += OnChildStrokesCountChanged;
                                      })
                                      .ToArray();

            // Each initial measure gets its own selection subscription, ended on removal or with this item.
            foreach (var m in measures)
            {
                var selectionSubscription = m.IsSelectedChanged()
                                             .Subscribe(OnChildIsSelectedChanged);
                selectionSubscription.DisposeWith(_subscriptions);
                _selectionSubscriptions[m] = selectionSubscription;
            }

            // Added in one batch, and FirstMeasureAdded is not raised here; that event comes only
            // from AddMeasure.
            Measures.AddRange(measures);

            UpdateExcludeMeasureButtonVisibility();
            // Disposing the item runs this delegate over the initial measures array.
            Disposable.Create(() => measures.Do(m =>
            {
                m.HeightChanged -= OnChildHeightChanged;
                m.StrokesCountChanged -= OnChildStrokesCountChanged;
            })).DisposeWith(_subscriptions);
            RaisePropertyChanged(() => HasContent);
            RaisePropertyChanged(() => HasNoContent);
        }

        private void AddMeasure(AnnotationViewModel annotation)
        {
            // Check if measure already exists
            if (annotation.MeasureGroup?.Id != Id ||
                Measures.Any(m => m.Annotation.Id == annotation.Id))
            {
                return;
            }

            // Same pixel-count request as in InitMeasures, for measures that arrive later.
            if (annotation.IsAreaMeasure && annotation.Measure.AreaInPixels == 0)
            {
                _annotationManager.CountPixelsForArea(default, annotation.Id, annotation.AnnotationManagerContextId);
            }

            var measure = annotation.Measure;
            measure.HeightChanged += OnChildHeightChanged;
            measure.StrokesCountChanged += OnChildStrokesCountChanged;
            var subscription = measure.IsSelectedChanged()
                                      .Subscribe(OnChildIsSelectedChanged);
            subscription.DisposeWith(_subscriptions);
            // Stored under the measure so DeleteMeasure can find and end this subscription.
            _selectionSubscriptions[measure] = subscription;


            Measures.Add(measure);
            UpdateExcludeMeasureButtonVisibility();

            // A count of 1 just after Add means the group went from empty to one measure.
            if (Measures.Count == 1)
            {
                FirstMeasureAdded?.Invoke(this, EventArgs.Empty);
            }

            // A separate unhook delegate is registered for each added measure, so both handlers
            // come off when the item is disposed.
            Disposable.Create(() =>
            {
                measure.HeightChanged -= OnChildHeightChanged;
                measure.StrokesCountChanged -= OnChildStrokesCountChanged;
            }).DisposeWith(_subscriptions);

            RaisePropertyChanged(() => HasContent);
            RaisePropertyChanged(() => HasNoContent);
        }

        private void DeleteMeasure(Guid annotationId)
        {
            var measure = Measures.FirstOrDefault(m => m.Annotation?.Id == annotationId);
            if (measure is null)
            {
                return;
            }

            // Handlers are detached right away, so a removed measure no longer raises events
            // through this item.
            Measures.Remove(measure);
            measure.HeightChanged -= OnChildHeightChanged;
            measure.StrokesCountChanged -= OnChildStrokesCountChanged;
            if (_selectionSubscriptions.TryRemove(measure, out var selectionSubscription))
            {
                // Removing the subscription from the composite also disposes it, which ends the
                // selection stream for this measure.
                _subscriptions.Remove(selectionSubscription);
            }

            if (Measures.None())
            {
                LastMeasureDeleted?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                // The group event fires when the removed measure held more strokes than any that
                // remain, since the group's maximum has fallen; for example, remaining counts 2
                // and 3 after removing one with 5 raise it, while removing one with 3 does not.
                var maxCount = Measures.Max(m => m.Strokes.Count);
                if (measure.Strokes?.Count > maxCount)
                {
                    StrokesCountChanged?.Invoke(this, EventArgs.Empty);
                }

                // Only needed when measures remain; if one is left its exclude button is hidden.
                UpdateExcludeMeasureButtonVisibility();
            }

            RaisePropertyChanged(() => HasContent);
            RaisePropertyChanged(() => HasNoContent);
        }

        private void UpdateExcludeMeasureButtonVisibility()
        {
            // Excluding is offered only with at least two measures; for example, 2 measures show
            // the button on both, and dropping to 1 hides it.
            var isVisible = Measures.Count() > 1;

            foreach (var measure in Measures)
            {
                measure.ExcludeMeasureButtonIsVisible = isVisible;
            }
        }

        private void UpdateGroup(AnnotationViewModel annotation)
        {
            // A measure moved into this group is added (AddMeasure skips it if already listed),
            // and one moved elsewhere is removed (DeleteMeasure ignores ids not listed).
            if (annotation.Group.Id == Id)
            {
                AddMeasure(annotation);
            }
            else
            {
                DeleteMeasure(annotation.Id);
            }
        }

        private void OpenColorSelector(object originalView)
        {
            NavigationService.ChangePresentation(new ShowPopoverViewModelHint<SelectMeasureGroupColorViewModel>(SelectMeasureGroupColorViewModel.StaticContext, originalView, this));
        }

        private void Changecolor(Color color)
        {
            _annotationService.SetMeasureGroupColor(Id, color);
            RaisePropertyChanged(nameof(Color));
        }

        private void SelectMeasure(object sender)
        {
            // Clicking a selected measure unselects it, and clicking an unselected one selects it,
            // both through the annotation service.
            var annotation = (sender as MeasureViewModel)?.Annotation;
            if (annotation is null)
            {
                return;
            }

            if (annotation.IsSelected)
            {
                _annotationService.UnselectAnnotation(annotation);
                return;
            }

            _annotationService.SelectAnnotation((sender as MeasureViewModel).Annotation);
        }

        private void OnChildIsSelectedChanged(MeasureViewModel vm)
        {
            // Selecting a measure in a collapsed row expands the row, so the selection is visible.
            // Expanding goes through the parent's toggle action instead of setting IsExpanded
            // directly.
            if (vm.IsSelected && !IsExpanded)
            {
                ToggleExpandCommand.ExecuteIfPossible(null);
            }
        }

        private void OnChildHeightChanged(object sender, EventArgs e)
        {
            // Any child height change is passed up as the item's height change, with the same
            // event arguments.
            HeightChanged?.Invoke(this, e);
        }

        private void OnChildStrokesCountChanged(object sender, EventArgs e)
        {
            // With a single measure, that measure's stroke count is the group's, so any change is
            // forwarded.
            if (Measures.Count == 1)
            {
                StrokesCountChanged?.Invoke(this, e);
            }

            if (sender is not MeasureViewModel child)
            {
                return;
            }

            var count = child.Strokes.Count;
            // Forwarded when the changed child now has the largest stroke count; for example,
            // counts 2 and 4 with the changed child at 4 raise the event, at 2 they do not.
            var maxCount = Measures.Max(m => m.Strokes.Count);
            if (count == maxCount)
            {
                StrokesCountChanged?.Invoke(this, e);
            }
        }
    }
}
