/*
 * Wraps one annotation layer for display and editing, holding its name, permission, visibility and
 * selection, plus commands to share, hide, rename, delete or link it to a folder. The second
 * constructor turns the layer's annotations into AnnotationViewModels and drops any that lack a
 * required group, are not implemented on the current platform, or fail validation. Unless the
 * default-layer filters exclude the layer, it registers the result with the annotation manager and
 * listens to the Annotations collection. Each later change to that collection goes to the manager,
 * to count-group totals and to two replaying subjects. Services come from the MvvmCross container
 * in Init, which both constructors call first.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.PresentationHints;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.Editor;
using LannoDor.Core.ViewModels.Viewer;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using LannoDor.Database.Entities;
using LannoDor.Logging;

namespace LannoDor.Core.ViewModels.Annotations
{
    /// <summary>
    /// Subclasses can override the virtual Supports flags, identifiers and commands; the base class
    /// reports every capability as supported.
    /// </summary>
    public class LayerViewModel : MvxNotifyPropertyChanged
    {
        private LayerFull _layer;
        protected IAnnotationManager _annotationManager;
        protected IAnnotationService _annotationService;
        private IAccountService _accountService;
        protected IProjectService _projectService;
        private IFolderLayerService _folderLayerService;
        protected IAsyncAlert _asyncAlert;
        private ILogger _logger;
        protected IDocumentSettingService _documentSettingService;
        private ILoadingOverlay _loadingOverlay;
        protected ISmartPathService _smartPathService;
        private IMvxPluralLanguageBinder _textSource;
        private IMvxNavigationService _navigationService;
        /// <summary>
        /// Called again on each read of UsersInProject, so the owner details always reflect the
        /// provider's current list.
        /// </summary>
        private readonly Func<IList<User>> _usersInProjectProvider;
        private bool _isEditing;
        private LayerPermission _permission;
        private string _name;
        private bool _isVisible;
        private bool _isSelected;
        private ICommand _setPermission;
        private ICommand _toggleVisibility;
        private ICommand _showPermissionInformation;
        private ICommand _deleteLayer;
        private ICommand _renameLayer;
        private bool _isBusyFolderLayer;
        private ICommand _folderLayerCommand;

        public IList<User> UsersInProject => _usersInProjectProvider();

        /// <summary>
        /// Searches the project users for OwnerId through the FirstOrFormerUser extension, passing
        /// OwnerId as well; Safe() is applied to the list first.
        /// </summary>
        private User FirstOrFormerUser => UsersInProject.Safe().FirstOrFormerUser(u => u.UserId == OwnerId, OwnerId);

        public virtual bool SupportsPublicRead => true;

        public virtual bool SupportsPublicWrite => true;

        public virtual bool SupportsPrivate => true;

        public virtual bool SupportsShared => true;

        public virtual bool SupportsFolderLayers => true;

        public LayerFull Layer
        {
            get => _layer;
            set => SetProperty(ref _layer, value);
        }

        public Document Document { get; }

        /// <summary>
        /// Read by SetPermission to pick the popover context when a layer is shared.
        /// </summary>
        public bool IsChangingMeasureGroupLayers => _annotationService.Mode == EditionMode.ChangingAnnotationLayerForMeasureGroup;

        public bool IsChangingCountGroupLayers => _annotationService.Mode == EditionMode.ChangingAnnotationLayerForCount;

        public bool IsEditing
        {
            get => _isEditing;
            set => SetProperty(ref _isEditing, value);
        }

        /// <summary>
        /// A BehaviorSubject replays its latest value, so a subscriber gets the current annotation
        /// array at once, starting with an empty one.
        /// </summary>
        private readonly ISubject<AnnotationViewModel[]> _annotationsSubject = new BehaviorSubject<AnnotationViewModel[]>(Array.Empty<AnnotationViewModel>());

        /// <summary>
        /// Receives the annotations removed by each Remove or Reset change; it also starts with an
        /// empty array.
        /// </summary>
        private readonly ISubject<AnnotationViewModel[]> _annotationsDeletedSubject = new BehaviorSubject<AnnotationViewModel[]>(Array.Empty<AnnotationViewModel>());

        /// <summary>
        /// Filled by RemoveInvalidAnnotations with the annotations that failed IsValid and were
        /// left out of Annotations.
        /// </summary>
        public ObservableList<AnnotationViewModel> InvalidAnnotations { get; set; } = new ObservableList<AnnotationViewModel>();

        /// <summary>
        /// Builds a layer-less instance: Layer and Annotations stay null, and Id, OwnerId and
        /// DocumentId read as Guid.Empty.
        /// </summary>
        public LayerViewModel(Document document, Func<IList<User>> usersInProjectProvider)
        {
            // Must run before anything else, because IsVisible, IsOwner and the filtering steps
            // below use the resolved services.
            Init();
            Document = document;
            _usersInProjectProvider = usersInProjectProvider;
        }

        public LayerViewModel(LayerFull layer, Document document, Func<IList<User>> usersInProjectProvider, bool isVisible = true, bool isSelected = false, bool hideAllExceptMine = false, bool hideAll = false, Func<AnnotationViewModel, bool> isAnnotationHidden = null)
        {
            Init();
            Layer = layer;
            Document = document;
            _usersInProjectProvider = usersInProjectProvider;

            // With no layer, only the injected values are stored: no annotations are built,
            // registered or observed.
            if (layer is null)
            {
                return;
            }
            // The Name and Permission setters also write the value back into Layer.
            Name = layer.Name;
            Permission = layer.Permission;
            // Example: isVisible true, hideAll false, hideAllExceptMine true and another user's
            // layer gives false. The setter runs while Annotations is still null, so only the
            // layer's own selection can be cleared.
            IsVisible = isVisible && !hideAll && (!hideAllExceptMine || IsOwner);
            // Set after IsVisible: selecting a layer that ended up hidden forces it visible again
            // through the IsSelected setter.
            IsSelected = isSelected;

            // The query is deferred; RemoveUnimplementedAnnotations runs it once with ToArray, so
            // each AnnotationViewModel is created once.
            var annotations = layer.Annotations.Select<Annotation, AnnotationViewModel>(annotation =>
            {
                var annotationGroup = FindAnnotationGroup(annotation);
                // Measure and count annotations whose group cannot be found are dropped.
                // MeasureGroup annotations are kept with a null group because that type does not
                // require one.
                if (annotationGroup is null && AnnotationTypeRequiresGroup(annotation.AnnotationType))
                {
                    return null;
                }
                var annotationViewModel = new AnnotationViewModel(annotation, annotationGroup, document);
                // Without a filter delegate, no annotation is hidden by filter.
                annotationViewModel.IsHiddenByFilter = isAnnotationHidden?.Invoke(annotationViewModel) ?? false;
                return annotationViewModel;
            }).Where(annotation => annotation is not null);

            // Unimplemented types are dropped silently; invalid ones are logged and kept in
            // InvalidAnnotations.
            annotations = RemoveUnimplementedAnnotations(annotations);
            annotations = RemoveInvalidAnnotations(annotations);
            Annotations = new ObservableList<AnnotationViewModel>(annotations);
            // Subscribers get the filtered set before it is registered with the manager.
            _annotationsSubject.OnNext(annotations.ToArray());

            // Remove annotations and groups if filters are activated
            var isHiddenByFilter = _annotationService.AllLayers.Any(x => x.IsPrivateDefault) && IsPrivateDefault;
            // The layer is left out of the manager when it is a private default layer and some
            // layer in AllLayers is private default, or when it is the user's own public default
            // layer and some owned public default layer exists. It is then also never subscribed
            // to, so later collection changes reach neither the manager nor the subjects.
            var hideOwnerPublicLayer = _annotationService.AllLayers.Any(x => x.IsOwner && x.IsPublicDefault) && IsOwner && IsPublicDefault;
            if (!isHiddenByFilter && !hideOwnerPublicLayer)
            {
                // The current visibility is passed so the manager can draw or hide the annotations
                // from the start.
                _annotationManager.Add(Annotations.ToArray(), Id, IsVisible);
                Annotations.CollectionChanged += OnCollectionChanged;
            }
        }

        private void Init()
        {
            _annotationManager = Mvx.IoCProvider.Resolve<IAnnotationManager>();
            _annotationService = Mvx.IoCProvider.Resolve<IAnnotationService>();
            _accountService = Mvx.IoCProvider.Resolve<IAccountService>();
            _projectService = Mvx.IoCProvider.Resolve<IProjectService>();
            _folderLayerService = Mvx.IoCProvider.Resolve<IFolderLayerService>();
            _asyncAlert = Mvx.IoCProvider.Resolve<IAsyncAlert>();
            _documentSettingService = Mvx.IoCProvider.Resolve<IDocumentSettingService>();
            _loadingOverlay = Mvx.IoCProvider.Resolve<ILoadingOverlay>();
            _logger = Mvx.IoCProvider.Resolve<ILoggerFactory>().GetLogger<LayerViewModel>();
            _smartPathService = Mvx.IoCProvider.Resolve<ISmartPathService>();
            _textSource = Mvx.IoCProvider.Resolve<IMvxPluralLanguageBinder>();
            _navigationService = Mvx.IoCProvider.Resolve<IMvxNavigationService>();
        }

        /// <summary>
        /// Measure types are matched by GroupId against the measure groups and return the wrapped
        /// AnnotationGroup; Count is matched against the count groups. Any other type, or a missing
        /// group, gives null.
        /// </summary>
        private AnnotationGroup FindAnnotationGroup(Annotation annotation)
        {
            switch (annotation.AnnotationType)
            {
                case AnnotationType.MeasureGroup:
                case AnnotationType.MeasureArea:
                case AnnotationType.MeasureLine:
                case AnnotationType.MeasurePoint:
                case AnnotationType.MeasurePolygon:
                    return _annotationService.MeasureGroups.FirstOrDefault(g => g.Id == annotation.GroupId)?.AnnotationGroup;
                case AnnotationType.Count:
                    return _annotationService.CountGroups.FirstOrDefault(g => g.Id == annotation.GroupId);
                default:
                    return null;
            }
        }

        public IObservable<AnnotationViewModel[]> GetAndObserveAnnotations() => _annotationsSubject;

        public IObservable<AnnotationViewModel[]> GetAndObserveDeletedAnnotations() => _annotationsDeletedSubject;

        /// <summary>
        /// MeasureGroup is not listed, so a missing group never drops that type in the constructor.
        /// </summary>
        private bool AnnotationTypeRequiresGroup(AnnotationType type) => type == AnnotationType.MeasureArea
            || type == AnnotationType.MeasureLine
            || type == AnnotationType.MeasurePoint
            || type == AnnotationType.MeasurePolygon
            || type == AnnotationType.Count;

        /// <summary>
        /// Every Layer-backed value falls back to Guid.Empty, false or null when Layer is null.
        /// </summary>
        public virtual Guid Id => Layer?.Id ?? Guid.Empty;
        public Guid OwnerId => Layer?.OwnerId ?? Guid.Empty;
        public virtual Guid DocumentId => Layer?.DocumentId ?? Guid.Empty;
        public Guid ConnectedWithLayerId => Layer?.ConnectedWithLayerId ?? Guid.Empty;
        public Guid? ConnectedWithFolderLayerId => Layer?.ConnectedWithFolderLayerId;
        public bool IsPrivateDefault => Layer?.IsPrivateDefault ?? false;
        public bool IsPublicDefault => Layer?.IsPublicDefault ?? false;
        public bool IsSmartlinkCreation => Layer?.IsSmartlinkCreation ?? false;
        /// <summary>
        /// Compares the signed-in account id with the layer owner; with no Layer, OwnerId is
        /// Guid.Empty.
        /// </summary>
        public bool IsOwner => _accountService.Account.Id == OwnerId;
        public virtual Guid ProjectId => Layer.ProjectId;

        /// <summary>
        /// The setter copies the value into Layer even when SetProperty reports no change.
        /// </summary>
        public virtual LayerPermission Permission
        {
            get
            {
                return _permission;
            }
            set
            {
                SetProperty(ref _permission, value);
                Layer.Permission = value;
            }
        }
        public virtual string Name
        {
            get
            {
                return _name;
            }
            set
            {
                SetProperty(ref _name, value);
                Layer.Name = value;
            }
        }

        public ObservableList<AnnotationViewModel> Annotations { get; set; }

        /// <summary>
        /// The hidden-layer count is updated only on a real change. Unselecting and the manager's
        /// visibility refresh run on every assignment, so reassigning the same value still
        /// reapplies visibility.
        /// </summary>
        public virtual bool IsVisible
        {
            get => _isVisible;
            set
            {
                if (SetProperty(ref _isVisible, value))
                {
                    _annotationService.UpdateNbHiddenLayers();
                }
                UnselectIfNeeded();
                _annotationManager.UpdateAnnotationsVisibilityForLayer(Id);
            }
        }

        /// <summary>
        /// A hidden layer loses its selection unless the mode is ChangingAnnotationLayer or
        /// MultipleSelection, which keep selections while layers are hidden. Its selected
        /// annotations are then unselected too, which is skipped while Annotations is null.
        /// </summary>
        private void UnselectIfNeeded()
        {
            var shouldUnselect = !IsVisible && _annotationService.Mode is not EditionMode.ChangingAnnotationLayer && _annotationService.Mode is not EditionMode.MultipleSelection;
            if (IsSelected && shouldUnselect)
            {
                IsSelected = false;
            }

            if (!shouldUnselect)
            {
                return;
            }

            var selectedAnnotations = Annotations?.Where(annotation => annotation.IsSelected);
            if (selectedAnnotations is not null)
            {
                _annotationService.UnselectAnnotations(selectedAnnotations);
            }
        }

        /// <summary>
        /// Selecting a hidden layer makes it visible. IsVisible clears IsSelected only when hidden,
        /// so the two setters do not loop. Example: hidden layer, IsSelected = true, then IsVisible
        /// = true, and UnselectIfNeeded sees a visible layer and keeps the selection.
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                SetProperty(ref _isSelected, value);
                if (!IsVisible && IsSelected)
                {
                    IsVisible = true;
                }
            }
        }
        private bool _isSelectable = true;
        public bool IsSelectable
        {
            get
            {
                return _isSelectable;
            }
            set
            {
                SetProperty(ref _isSelectable, value);
            }
        }

        /// <summary>
        /// Each owner property runs the user lookup again, which calls the users provider.
        /// </summary>
        public string OwnerName => FirstOrFormerUser.FullName;
        public string OwnerEmail => FirstOrFormerUser.Email;
        public string OwnerFirstName => FirstOrFormerUser.FirstName;
        public string OwnerLastName => FirstOrFormerUser.LastName;

        /// <summary>
        /// OnCollectionChanged passes null when the event has no old or new items; Safe() is
        /// applied before ToArray. An empty input returns early without resolving IDeviceInfo.
        /// </summary>
        private IList<AnnotationViewModel> RemoveUnimplementedAnnotations(IEnumerable<AnnotationViewModel> annotations)
        {
            var annotationsArray = annotations.Safe().ToArray();
            if (!annotationsArray.Any())
            {
                return annotationsArray;
            }

            var deviceInfo = Mvx.IoCProvider.Resolve<IDeviceInfo>();

            // WPF is checked first, then iOS; any other platform uses the Android list.
            var implementedAnnotationTypes = deviceInfo.IsWPF()
                ? AnnotationService.WPF_Implemented_Annotations
                : deviceInfo.IsIos()
                    ? AnnotationService.iOS_Implemented_Annotations
                    : AnnotationService.Android_Implemented_Annotations;

            var unimplementedAnnotations = annotationsArray
                .Where(x => implementedAnnotationTypes.All(implementedAnnotationType => implementedAnnotationType != x.AnnotationType))
                .ToArray();

            // Except is a set operation, so duplicate entries in the input also appear only once
            // in the result.
            return annotationsArray.Except(unimplementedAnnotations).ToArray();
        }

        /// <summary>
        /// Each invalid annotation is logged by id with a warning and appended to
        /// InvalidAnnotations, and the remaining annotations are returned as an array.
        /// </summary>
        private AnnotationViewModel[] RemoveInvalidAnnotations(IEnumerable<AnnotationViewModel> annotations)
        {
            var invalidAnnotations = annotations
                .Where(a => !a.IsValid())
                .ToArray();
            if (invalidAnnotations.Length > 0)
            {
                InvalidAnnotations.AddRange(invalidAnnotations);
                _logger.Warn("One or more invalid annotations has been detected and will not be shown : {0}", string.Join(", ", invalidAnnotations.Select(a => a.Id).ToArray()));
            }
            return annotations.Except(invalidAnnotations).ToArray();
        }

        /// <summary>
        /// Mirrors collection changes into the manager, count totals and subjects. Replace and Move
        /// only update the final snapshot. Every call ends by pushing the whole current Annotations
        /// array.
        /// </summary>
        protected void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            var oldAnnotations = args.OldItems?.OfType<AnnotationViewModel>().ToArray();
            var newAnnotations = args.NewItems?.OfType<AnnotationViewModel>().ToArray();

            oldAnnotations = RemoveUnimplementedAnnotations(oldAnnotations).ToArray();
            newAnnotations = RemoveUnimplementedAnnotations(newAnnotations).ToArray();
            if (args.Action == NotifyCollectionChangedAction.Add)
            {
                _annotationManager.Add(newAnnotations, Id, IsVisible);

                // For a hidden layer, visibility is reapplied after adding so the new annotations
                // follow the layer's hidden state.
                if (!IsVisible)
                {
                    _annotationManager.UpdateAnnotationsVisibilityForLayer(Id);
                }

                // Count annotations are grouped by group id. Example: adding two annotations of
                // count group G sends NotifyCountUpdated(G, 2); removing them later sends -2.
                var annotationGroups = newAnnotations.Where(a => a.AnnotationType == AnnotationType.Count).Select(a => a.Group).Where(g => g is not null).GroupBy(g => g.Id);
                foreach (var annotationGroup in annotationGroups)
                {
                    _annotationService.NotifyCountUpdated(annotationGroup.Key, annotationGroup.Count());
                }
            }
            if (args.Action == NotifyCollectionChangedAction.Remove)
            {
                _annotationManager.Remove(oldAnnotations, Id);

                var annotationGroups = oldAnnotations.Where(a => a.AnnotationType == AnnotationType.Count).Select(a => a.Group).Where(g => g is not null).GroupBy(g => g.Id);
                foreach (var annotationGroup in annotationGroups)
                {
                    _annotationService.NotifyCountUpdated(annotationGroup.Key, -annotationGroup.Count());
                }
                _annotationsDeletedSubject.OnNext(oldAnnotations);
            }
            // When a Reset carries no OldItems, an empty array is removed and published as
            // deleted.
            if (args.Action == NotifyCollectionChangedAction.Reset)
            {
                _annotationManager.Remove(oldAnnotations, Id);
                _annotationsDeletedSubject.OnNext(oldAnnotations);
            }
            _annotationsSubject.OnNext(Annotations.ToArray());
        }

        /// <summary>
        /// Any permission other than Private requires the user's project role to allow sharing;
        /// otherwise an error alert is shown without awaiting and nothing changes. The command is
        /// disabled while a folder-layer link is in progress.
        /// </summary>
        public virtual ICommand SetPermission => _setPermission ?? (_setPermission = new MvxAsyncCommand<LayerPermission>(async permission =>
        {
            var project = await _projectService.GetSimpleProject(_layer.ProjectId);
            if (permission != LayerPermission.Private && !project.ProjectRole.CanShareHisLayers())
            {
                _asyncAlert.ShowSystem(Localize("error"), Localize("layer_permission_no_right"), Localize("ok")).FireAndForget();
                return;
            }

            // The change goes through the annotation service and not the Permission property.
            _annotationService.ChangePermission(Id, permission);
            if (permission == LayerPermission.Shared)
            {
                // The popover opens in the measure-group context, the count context or the
                // layer-management context, depending on the current edition mode.
                var context = IsChangingMeasureGroupLayers ? MeasureGroupsViewModel.StaticContext :
                    IsChangingCountGroupLayers ? "CountViewModel" :
                    ManageLayersViewModel.StaticContext;

                ShowViewModel<SelectUsersForSharedLayerViewModel>(context, new LayerParams { Id = _layer.Id, ProjectId = _layer.ProjectId, OwnerId = _layer.OwnerId, IsSmartPathLayer = false });
            }
        }, _ => !IsBusyFolderLayer));

        /// <summary>
        /// Flips visibility, then stores it: folder layers through the folder-layer service, other
        /// layers through the document settings under ConnectedWithLayerId.
        /// </summary>
        public virtual ICommand ToggleVisibility => _toggleVisibility ?? (_toggleVisibility = new MvxAsyncCommand(async () =>
        {
            IsVisible = !IsVisible;
            if (IsFolderLayer)
            {
                await _folderLayerService.UpdateLayerVisibility(ConnectedWithFolderLayerId.GetValueOrDefault(), IsVisible);
            }
            else
            {
                await _documentSettingService.UpdateLayerVisibility(DocumentId, ConnectedWithLayerId, IsVisible);
            }

            // Hiding stops here; only making the layer visible refreshes measure groups and
            // filters.
            if (!IsVisible)
            {
                return;
            }

            _annotationService.UpdateMeasureGroups();
            // A document filter that would still hide this layer, such as hide-all or
            // hide-all-except-mine on another user's layer, is turned off so the toggle has a
            // visible effect.
            if (_annotationService.AnnotationFilterHideAll || (_annotationService.AnnotationFilterHideAllExceptMine && !IsOwner))
            {
                _annotationService.SetAnnotationDocumentFilters(false, false);
            }
        }));

        /// <summary>
        /// Builds a text block that begins with a line break. Each shared user found among the
        /// project users adds a blank line, full name, email and the permission in parentheses;
        /// users not found are skipped.
        /// </summary>
        private async Task<string> GetSharedUsersInformation(IEnumerable<SharedLayerUserPermission> users)
        {
            var usersForProject = await _projectService.GetUsers(_layer.ProjectId, IsOwner, false, false);
            var read = Localize("layer_permission_read");
            var write = $"{Localize("layer_permission_read")}/{Localize("layer_permission_write")}";
            var sb = new StringBuilder(Environment.NewLine);

            foreach (var user in users)
            {
                var projectUser = usersForProject.FirstOrDefault(u => u.UserId == user.UserId);
                if (projectUser is null)
                {
                    continue;
                }

                // Only ReadWrite shows the combined read/write label; any other value shows read.
                var permission = user.Permission == SharedLayerPermission.ReadWrite ? write : read;

                sb.AppendLine($"{Environment.NewLine}{projectUser.FullName}");
                sb.AppendLine(projectUser.Email);
                sb.AppendLine($"({permission})");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Shows a system alert describing the layer's permission; a Shared layer with no users
        /// gets the empty-group text. A permission not handled in the switch leaves the message
        /// empty, so no alert appears.
        /// </summary>
        public virtual ICommand ShowPermissionInformation => _showPermissionInformation ?? (_showPermissionInformation = new MvxAsyncCommand(async () =>
        {
            string message = string.Empty;

            switch (Permission)
            {
                case LayerPermission.Private:
                    message = Localize("layer_information_private");
                    break;
                case LayerPermission.PublicReadOnly:
                    message = string.Format(Localize("layer_information_public_read"), Name);
                    break;
                case LayerPermission.PublicWrite:
                    message = string.Format(Localize("layer_information_public_write"), Name);
                    break;
                case LayerPermission.Shared:

                    var users = _layer.Users;
                    if (users.None())
                    {
                        message = Localize("layer_information_group_empty");
                    }
                    else
                    {
                        var usersInfo = await GetSharedUsersInformation(users);
                        message = string.Format(Localize("layer_information_group"), Name, usersInfo);
                    }
                    break;
            }

            if (!string.IsNullOrEmpty(message))
            {
                await _asyncAlert.ShowSystem(Localize("layer"), message, Localize("ok"));
            }
        }));

        /// <summary>
        /// Folder layers get a destructive confirmation with a warning line; other layers get a
        /// system confirmation, with an extra sentence when they hold annotations. The layer is
        /// deleted only if the user confirms.
        /// </summary>
        public virtual ICommand DeleteLayer => _deleteLayer ?? (_deleteLayer = new MvxAsyncCommand(async () =>
        {
            var shouldContinue = false;
            if (IsFolderLayer)
            {
                string folderLayerMessage = string.Format(Localize("delete_folder_layer_description"), Name);
                shouldContinue = await _asyncAlert.ShowDestructive(Localize("delete_folder_layer_title"), folderLayerMessage, Localize("delete_folder_layer_warning"), Localize("yes"), Localize("no"));
            }
            else
            {
                string message = string.Format(Localize("delete_layer_description"), Name);
                if (Annotations.Count > 0)
                {
                    message = $"{message}{Environment.NewLine}{Localize("delete_layer_description_with_annotations")}";
                }

                shouldContinue = await _asyncAlert.ShowSystem(Localize("delete_layer_title"), message, Localize("yes"), Localize("no"));
            }

            if (shouldContinue)
            {
                _annotationService.DeleteLayer(Id);
            }
        }, () => !IsBusyFolderLayer));

        public virtual ICommand RenameLayer => _renameLayer ?? (_renameLayer = new MvxAsyncCommand(async () =>
        {
            await ShowRenamePrompt();
        }, () => !IsBusyFolderLayer));

        /// <summary>
        /// The prompt is pre-filled with the current name. Null means the user cancelled and
        /// nothing happens.
        /// </summary>
        private async Task ShowRenamePrompt()
        {
            string layerName = await _asyncAlert.Prompt(Localize("rename_layer"), null, Localize("ok"), Localize("cancel"), "", false, false, false, false, Name);

            if (layerName is null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(layerName))
            {
                _annotationService.RenameLayer(Id, layerName);
                return;
            }

            // An empty or whitespace-only name shows an error and then asks again, repeating until
            // a real name is entered or the prompt is cancelled.
            await _asyncAlert.ShowSystem(Localize("error"), Localize("layer_error_noname_description"), Localize("ok"));

            await ShowRenamePrompt();
        }

        /// <summary>
        /// The three guarded commands re-evaluate CanExecute only when the busy flag actually
        /// changes.
        /// </summary>
        protected virtual bool IsBusyFolderLayer
        {
            get => _isBusyFolderLayer;
            set
            {
                if (SetProperty(ref _isBusyFolderLayer, value))
                {
                    DeleteLayer.RaiseCanExecuteChanged();
                    RenameLayer.RaiseCanExecuteChanged();
                    SetPermission.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Marks the layer busy, which disables delete, rename and permission changes, and shows a
        /// loading overlay until disposal ends the using block. Once the link finishes,
        /// IsFolderLayer is announced and this command is re-evaluated, since it is only enabled
        /// for editable layers not yet linked.
        /// </summary>
        public virtual ICommand FolderLayerCommand => _folderLayerCommand ?? (_folderLayerCommand = new MvxAsyncCommand(
            async () =>
            {
                IsBusyFolderLayer = true;
                using (_loadingOverlay.Show(true, true, Localize("progress_loading_folder_layer")))
                {
                    await _annotationService.ConnectLayerWithFolder(this);
                }
                IsBusyFolderLayer = false;

                await RaisePropertyChanged(nameof(IsFolderLayer));
                FolderLayerCommand.RaiseCanExecuteChanged();
            },
            () => CanEdit && !IsFolderLayer));

        /// <summary>
        /// A layer counts as a folder layer as soon as it has a folder-layer id, whatever the
        /// value.
        /// </summary>
        public bool IsFolderLayer => ConnectedWithFolderLayerId.HasValue;

        /// <summary>
        /// Example: owner Ann with layer Notes shows "Ann (Notes)"; a default layer shows just
        /// "Ann".
        /// </summary>
        public string OwnerAndLayer => IsPublicDefault || IsPrivateDefault ? OwnerName : $"{OwnerName} ({Name})";

        /// <summary>
        /// The owner and anyone on a PublicWrite layer may select it. On a Shared layer, a listed
        /// user qualifies when their permission has the Write flag. All other cases, including
        /// PublicReadOnly and Private for non-owners, return false.
        /// </summary>
        public bool CanBeSelectedByUser(Guid userId)
        {
            if (OwnerId == userId || Permission == LayerPermission.PublicWrite)
            {
                return true;
            }

            if (Layer is not null && Permission == LayerPermission.Shared)
            {
                var user = Layer.Users.FirstOrDefault(u => u.UserId == userId);
                if (user is not null && user.Permission.HasFlag(SharedLayerPermission.Write))
                {
                    return true;
                }
            }

            return false;
        }

        protected string Localize(string key) => _textSource.GetText(key);

        /// <summary>
        /// Converts the parameter object into a property dictionary and asks navigation to show the
        /// view model as a popover in the given context.
        /// </summary>
        protected void ShowViewModel<TViewModel>(string context, object parameterValuesObject = null)
               where TViewModel : BaseViewModel
        {
            _navigationService.ChangePresentation(new ShowInPopoverContextHint<TViewModel>(context, parameterValuesObject?.ToSimplePropertyDictionary()));
        }

        /// <summary>
        /// Owners can always edit; others can only when the annotation service allows editing other
        /// users' layers.
        /// </summary>
        public virtual bool CanEdit => IsOwner || _annotationService.CanEditOtherLayers;

    }
}
