/*
 * Builds the owner-grouped list of annotation layers for the layer management view, and routes a
 * tap on a layer either to selecting it or to moving annotations or a group onto it, depending on
 * the annotation service's edition mode. The constructor wires layer-collection changes, the
 * selection stream, the edition-mode stream and document-changed messages. These either rebuild
 * the groups or recompute which layers can be picked, and their teardown goes into Subscriptions.
 * Prepare supplies the users, group id and role that the group build reads, and Initialize then
 * builds the first list. Each rebuild disposes the previous group view models before replacing the
 * list.
 */
using Models.Navigation;
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Client.Entities.Annotations;
using LannoDor.Core.DownloadCacheEx;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.ViewModels.Annotations;
using LannoDor.Core.ViewModels.Viewer.Popovers;
using LannoDor.Database.Entities;
using System.Collections.Immutable;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;

namespace LannoDor.Core.ViewModels.Viewer;

public class ManageLayersViewModel : BaseViewModel, IHasCallingViewModel<BaseViewModel>
{
    public static string StaticContext = nameof(ManageLayersViewModel);

    private List<SmartPathLayerViewModel>? _smartPathLayers;
    /// <summary>
    /// Kept so the DocumentChangedMessage subscription can be removed when Subscriptions is
    /// disposed.
    /// </summary>
    private MvxSubscriptionToken? _token;
    private bool _takeOffFeatureFlag;
    public override string Context => StaticContext;
    public BaseViewModel CallingViewModel { get; set; }

    /// <summary>
    /// Replaced wholesale by ManageLayerHeaders, never edited in place; the old items are disposed
    /// just before each replacement.
    /// </summary>
    private List<ManageableLayerViewModel> _manageableLayerViewModels;

    public List<ManageableLayerViewModel> ManageableLayerViewModels
    {
        get => _manageableLayerViewModels;
        set => SetProperty(ref _manageableLayerViewModels, value);
    }

    private bool _isEditing;

    public bool IsEditing
    {
        get => _isEditing;
        // Runs only on an actual change. Groups are rebuilt because the permission filter in
        // ManageLayerHeaders depends on IsEditing. LayerSelectedCommand is re-evaluated because it
        // can execute only while not editing.
        set
        {
            if (SetProperty(ref _isEditing, value))
            {
                RaisePropertyChanged(() => Title);
                RaisePropertyChanged(() => IsGroupMode);
                ManageLayerHeaders();
                foreach (var manageableLayerViewModel in ManageableLayerViewModels)
                    manageableLayerViewModel.IsEditing = value;

                LayerSelectedCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Read live from the service and not raised as a property change here, so bindings see a new
    /// mode only when something else re-reads it.
    /// </summary>
    public EditionMode EditionMode => _annotationService.Mode;

    private List<User> _usersInProject;

    public List<User> UsersInProject
    {
        get => _usersInProject;
        set => SetProperty(ref _usersInProject, value);
    }

    private ICommand _closeCommand;

    /// <summary>
    /// True only when Prepare received a group id and the view is not in edit mode.
    /// </summary>
    public bool IsGroupMode => _groupId.HasValue && !IsEditing;

    public string Title => IsEditing ? Localize("edit_layers") : Localize("layers");

    public string TextForNoLayers => Localize("layer_no_layers_desc");

    /// <summary>
    /// Set by Prepare; SelectLayer moves a measure or count group only when this has a value.
    /// </summary>
    private Guid? _groupId;
    private readonly IAnnotationService _annotationService;
    private readonly IAsyncAlert _asyncAlert;
    private readonly ApplicationService _applicationService;
    /// <summary>
    /// Stays at the default until Prepare parses the role; it decides CanEdit for other users'
    /// groups and for the smart path group.
    /// </summary>
    private ProjectRole _role = default;
    private readonly IExportService _exportService;
    private readonly IDocumentSettingService _documentSettingService;
    private readonly IFolderLayerService _folderLayerService;
    private readonly ILannoDorFileDownloadCache _downloadCache;
    private readonly IFileManager _fileManager;
    /// <summary>
    /// Held in its own field, besides Subscriptions, so ViewWillDisappear can stop selection
    /// updates before the view model itself is torn down.
    /// </summary>
    private readonly IDisposable _selectedAnnotationsSubscription;
    private readonly IDisposable _editionModeChangedSubscription;
    private readonly IFeatureService _featureService;

    public ICommand ToggleEditCommand { get; private set; }
    public ICommand LayerSelectedCommand { get; private set; }
    public ICommand CreateLayerCommand { get; private set; }
    public ICommand ExportCommand { get; private set; }

    /// <summary>
    /// Resets the service to plain Edition mode before closing, so closing the view also ends any
    /// layer-changing mode.
    /// </summary>
    public override ICommand CloseCommand =>
        _closeCommand ??= new MvxCommand(() =>
        {
            _annotationService.Mode = EditionMode.Edition;
            NavigationService.Close(this);
        });

    public bool IsChangingGroupLayers =>
        _annotationService.Mode is EditionMode.ChangingAnnotationLayerForMeasureGroup
            or EditionMode.ChangingAnnotationLayerForCount;

    private double _width;
    public double Width { get => _width; set => SetProperty(ref _width, value); }
    private double _height;
    public double Height { get => _height; set => SetProperty(ref _height, value); }

    public ManageLayersViewModel(IAnnotationService annotationService,
        IAsyncAlert asyncAlert,
        ApplicationService applicationService,
        IExportService exportService,
        IDocumentSettingService documentSettingService,
        IFolderLayerService folderLayerService,
        ILannoDorFileDownloadCache downloadCache,
        IFileManager fileManager,
        IFeatureService featureService)
    {
        _annotationService = annotationService;
        _asyncAlert = asyncAlert;
        _applicationService = applicationService;
        _exportService = exportService;
        _documentSettingService = documentSettingService;
        _folderLayerService = folderLayerService;
        _downloadCache = downloadCache;
        _fileManager = fileManager;
        _featureService = featureService;

        ManageableLayerViewModels = new List<ManageableLayerViewModel>();

        _annotationService.MyManageableLayersAndShared.CollectionChanged += MyManageableLayersAndShared_CollectionChanged;
        // Pairs the event hookup above with its removal, so the service's collection stops calling
        // into this view model once Subscriptions is disposed.
        Disposable.Create(() =>
        {
            _annotationService.MyManageableLayersAndShared.CollectionChanged -= MyManageableLayersAndShared_CollectionChanged;
        }).DisposeWith(Subscriptions);

        // Makes teardown also dispose the group view models created by the last rebuild.
        Disposable.Create(DisposeManageableLayerViewModels).DisposeWith(Subscriptions);

        var selectedAnnotations = _annotationService.GetAndObserveSelectedAnnotations();
        _selectedAnnotationsSubscription = selectedAnnotations.Subscribe(OnAnnotationSelectionChanged);
        _selectedAnnotationsSubscription.DisposeWith(Subscriptions);

        _editionModeChangedSubscription = _annotationService.GetAndObserveEditionMode().Subscribe(OnEditionModeChanged);
        _editionModeChangedSubscription.DisposeWith(Subscriptions);

        // A document change while editing leaves edit mode through ToggleEditCommand, which first
        // pushes pending layer edits up with SyncUp.
        _token = _messenger.Subscribe<DocumentChangedMessage>(_ =>
        {
            if (IsEditing)
                ToggleEditCommand.ExecuteIfPossible();
        });

        Disposable.Create(() =>
        {
            _messenger.Unsubscribe<DocumentChangedMessage>(_token);
        }).DisposeWith(Subscriptions);
    }


    /// <summary>
    /// Builds the groups only after base initialization; by then Prepare has set UsersInProject,
    /// which the header build looks users up in.
    /// </summary>
    public override async Task Initialize()
    {
        await base.Initialize();
        ManageLayerHeaders();
    }

    /// <summary>
    /// After this, selection and edition-mode changes no longer reach the view and the current
    /// groups are disposed. The collection-changed handler and the messenger subscription stay
    /// until Subscriptions is disposed.
    /// </summary>
    public override void ViewWillDisappear()
    {
        base.ViewWillDisappear();
        _selectedAnnotationsSubscription?.Dispose();
        _editionModeChangedSubscription?.Dispose();
        DisposeManageableLayerViewModels();
    }

    public override void ViewClosed()
    {
        base.ViewClosed();
        // Only acts when the caller is the document viewer and it still flags the layer view as
        // open: it toggles that flag off and, if the viewer is choosing a layer for annotations,
        // leaves that mode without awaiting.
        if (CallingViewModel is DocumentViewerViewModel { ManageLayersViewOpened: true } documentVM)
        {
            documentVM.ToggleManageLayers.ExecuteIfPossible();
            if (documentVM.IsInLayerSelectionMode)
                documentVM.DisableAnnotationChangeLayerMode(true).FireAndForget();
        }
    }

    private void MyManageableLayersAndShared_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        ManageLayerHeaders();
    }

    public override void Prepare(LegacyNavigationModel parameter)
    {
        UsersInProject = parameter.Get("usersInProject", u => u.Deserialize<List<User>>());
        _groupId = parameter.Get("groupId", g => g.SafeToNullableGuid());
        RaisePropertyChanged(() => IsGroupMode);
        _role = parameter.Get("role", pr => pr.SafeToEnum<ProjectRole>());
        // An empty or unparsable id leaves the current selection as is; any other id selects the
        // matching layer and deselects every other manageable or shared layer.
        var selectedLayerGuid = parameter.Get("selectedLayerId", sl => sl.SafeToGuid());
        if (selectedLayerGuid != Guid.Empty)
            foreach (var layer in _annotationService.MyManageableLayersAndShared)
                layer.IsSelected = layer.Id == selectedLayerGuid;

        // Not awaited, so the selectable state may be applied after Prepare returns.
        RefreshSelectableLayers().FireAndForget();
    }

    private async Task RefreshSelectableLayers()
    {
        // Take(1) awaits only the current selection from the stream, so this one-off refresh does
        // not stay subscribed.
        var selectedAnnotations = await _annotationService
            .GetAndObserveSelectedAnnotations()
            .Take(1);
        UpdateSelectableLayersForAnnotations(selectedAnnotations);
    }

    protected override void InitCommands()
    {
        base.InitCommands();
        ToggleEditCommand = CommandFactory.CreateCommand(ToggleEdit);
        LayerSelectedCommand = CommandFactory.CreateCommand<LayerViewModel>(SelectLayer, _ => !IsEditing);
        CreateLayerCommand = CommandFactory.CreateAsyncCommand(ShowCreatePrompt);
        ExportCommand = CommandFactory.CreateAsyncCommand<object>(ExportCsv);
    }

    private void ToggleEdit()
    {
        // When leaving edit mode, changes are synced up without waiting, then the flag flips; the
        // IsEditing setter rebuilds the groups.
        if (IsEditing)
            _annotationService.SyncUp().FireAndForget();
        IsEditing = !IsEditing;
    }

    /// <summary>
    /// The file name is the caller's document name plus .csv, e.g. a document named Level 2 gives
    /// Level 2.csv. On WPF a system alert offers file or email: true saves the file and false
    /// emails it. Other platforms write a temp file and share it from a popover anchored to view.
    /// </summary>
    private async Task ExportCsv(object view)
    {
        string csv = _exportService.ExportLayersToCsv(UsersInProject, ManageableLayerViewModels);
        byte[] content = _exportService.GetBytesWithPreamble(csv);
        string sheetName = ((ICurrentDocumentProvider)CallingViewModel)?.GetDocument().Name;
        string fileName = sheetName + ".csv";
        if (DeviceInfo.IsWPF())
        {
            bool saveAs =
                await _asyncAlert.ShowSystem(Localize("layer_export_title"),
                    Localize("layer_export_prompt"),
                    Localize("layer_export_file"),
                    Localize("layer_export_email"));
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
    private async Task SendEmailCsv(string sheetName, string fileName, byte[] content)
    {
        // The subject text is localized with the sheet name placed into its format slot.
        await _applicationService.SendEmail(
            string.Format(Localize("layer_mailsubject"), sheetName),
            Localize("layer_mailbody"),
            content,
            fileName, "loading_please_wait", FileType.Csv);
    }
    private void ShareCsv(object view, string fileName, byte[] content)
    {
        // The bytes go to a temp path in the share cache first, because the share popover is given
        // a file path, not the content.
        string tempFilePath = _downloadCache.GetShareCacheTempFileName(fileName);
        _fileManager.SaveFile(tempFilePath, content);
        ShowShareFilePopoverViewModel(view, tempFilePath, fileName, FileType.Csv);
    }

    private void SelectLayer(LayerViewModel layer)
    {
        // Layers the current account may not select are ignored in every mode.
        if (!layer.CanBeSelectedByUser(AccountService.Account.Id)) return;
        // Group modes move the whole group by the layer's ConnectedWithLayerId, while the
        // annotation branch below uses Id. Without a group id, group modes fall through to the
        // plain selection branch.
        if (_annotationService.Mode == EditionMode.ChangingAnnotationLayerForMeasureGroup && _groupId.HasValue)
        {
            _annotationService.ChangeSelectedMeasureGroupToLayer(_groupId.Value, layer.ConnectedWithLayerId);
        }
        else if (_annotationService.Mode == EditionMode.ChangingAnnotationLayerForCount && _groupId.HasValue)
        {
            _annotationService.ChangeSelectedCountGroupToLayer(_groupId.Value, layer.ConnectedWithLayerId);
        }
        else if (_annotationService.Mode != EditionMode.ChangingAnnotationLayer &&
                 _annotationService.Mode != EditionMode.ChangingAnnotationPublicLayer &&
            _annotationService.Mode != EditionMode.MultipleSelection)
        {
            // Plain selection toggles: the prior state is read first because every selected layer,
            // this one included, is cleared next. Tapping a selected layer therefore leaves none
            // selected, and tapping another leaves only that one selected.
            bool value = layer.IsSelected;
            foreach (var l in _annotationService.AllLayers.Where(x => x.IsSelected))
                l.IsSelected = false;
            _annotationService.UnselectAnnotationTools();
            layer.IsSelected = !value;
            _annotationService.UnselectAnnotationFilterIfNeeded(layer.IsOwner);
        }
        else
        {
            // In the layer-changing and multiple-selection modes the selected annotations move to
            // this layer. Selectability is then recomputed because the annotations now sit on a
            // different layer.
            _annotationService.ChangeSelectedAnnotationsToLayer(layer.Id);
            RefreshSelectableLayers().FireAndForget();

            if (_annotationService.Mode == EditionMode.MultipleSelection)
            {
                _annotationService.EnableAnnotationChangeLayerMode();
            }
        }
    }

    private bool GetIsCurrentRevision()
    {
        try
        {
            return ((ICurrentDocumentProvider)CallingViewModel)?.GetDocument()?.IsCurrentRevision ?? false;
        }catch(Exception ex)
        {
            ex.LogException("Cast fail for ICurrentDocumentProvider. Returning false.");
            return false;
        }
    }

    private async Task ShowCreatePrompt()
    {
        // A null response means the prompt was cancelled and nothing happens.
        var response = await _asyncAlert.Prompt(Localize("create_layer"), null, Localize("ok"), Localize("cancel"), "");
        if (response == null) return;
        if (!string.IsNullOrWhiteSpace(response))
        {
            await _annotationService.CreateLayer(response, false);
        }
        else
        {
            await _asyncAlert.ShowSystem(Localize("error"), Localize("layer_error_noname_description"), Localize("ok"));
            // An empty or whitespace name shows an error and prompts again, recursing until a name
            // is given or the prompt is cancelled.
            await ShowCreatePrompt();
        }
    }

    private void OnAnnotationSelectionChanged(AnnotationViewModel[]? selection)
    {
        UpdateSelectableLayersForAnnotations(selection);
    }
    
    /// <summary>
    /// Skips the rebuild until Prepare has supplied the users, which the header build needs.
    /// </summary>
    private void OnEditionModeChanged(EditionMode newMode)
    {
        if (UsersInProject != null)
        {
            ManageLayerHeaders();
        }
    }

    /// <summary>
    /// Every layer becomes selectable first. Then, in a layer-moving mode, if the selection sits on
    /// exactly one distinct layer, that layer is blocked as the target. Example: three annotations
    /// all on layer A make A unselectable; annotations on A and B, or a null selection, leave every
    /// layer selectable.
    /// </summary>
    private void UpdateSelectableLayersForAnnotations(AnnotationViewModel[]? selection)
    {
        _annotationService
            .AllLayers
            .Do(l => l.IsSelectable = true);
        var selectedLayers = selection != null ? selection
            .Select(a => a.Layer)
            .Distinct() : null;
        if ((_annotationService.Mode == EditionMode.ChangingAnnotationLayer ||
            _annotationService.Mode == EditionMode.ChangingAnnotationPublicLayer ||
            _annotationService.Mode == EditionMode.MultipleSelection) && (selectedLayers?.Count() ?? 0) == 1)
        {
            selectedLayers.First().IsSelectable = false;
        }
    }

    private void ManageLayerHeaders()
    {       
        var myUserId = AccountService.Account.Id;
        // Smart path layers are left out here and gathered into their own group at the end.
        var availableLayers = _annotationService.MyManageableLayersAndShared.Where(m => m is not SmartPathLayerViewModel);
        var groupedLayers = availableLayers
            .Where(l =>
                !(EditionMode == EditionMode.ChangingAnnotationPublicLayer && !IsEditing && l.Permission != LayerPermission.Manage)
                || l.Permission == LayerPermission.Editable
            )
            .GroupBy(l => l.OwnerId)
            .Select(g =>
                new
                {
                    Key = g.Key,
                    Layers = g.Safe().ToList()
                })
            .ToList();
        var manageableLayers = new List<ManageableLayerViewModel>();
        foreach (var groupedLayer in groupedLayers)
        {
            var user = _usersInProject.FirstOrDefault(u => u.UserId == groupedLayer.Key);
            string header;
            if (user != null)
                header = user.UserId == myUserId ? string.Format(Localize("layers_my_layers"), user.FullName) : user.FullName;
            else
            {
                // For an owner not among the project users, FirstOrFormerUser supplies a user for
                // that id whose FullName becomes the header.
                var formerUser = UsersInProject.Safe().FirstOrFormerUser(u => u.UserId == groupedLayer.Key, groupedLayer.Key);
                header = formerUser.FullName;
            }

            var manageableLayerViewModel = new ManageableLayerViewModel(_annotationService, AccountService, _documentSettingService, _folderLayerService)
            {
                OwnerId = groupedLayer.Key,
                Name = header,
                Layers = groupedLayer.Layers,
                LayerSelectedCommand = LayerSelectedCommand,
                Visibility = groupedLayer.Layers.Safe().All(l => l.IsVisible),
                CanEdit = groupedLayer.Key == myUserId || _role.CanEditOtherLayers(),
                IsEditing = IsEditing
            };
            // The current user's group is moved to the top; the others keep grouping order and the
            // smart path group goes last.
            if (user != null && user.UserId == myUserId)
                manageableLayers.Insert(0, manageableLayerViewModel);
            else
                manageableLayers.Add(manageableLayerViewModel);
        }

        var splayers = _annotationService.MyManageableLayersAndShared.Where(m => m is SmartPathLayerViewModel).ToList();
        var spLayerViewModel = AppendSmartPathLayers(splayers);
        if (spLayerViewModel != null)
            manageableLayers.Add(spLayerViewModel);

        // The old groups are disposed before the new list is assigned, so none of the replaced
        // items stays undisposed.
        DisposeManageableLayerViewModels();

        ManageableLayerViewModels = manageableLayers;
    }

    private ManageableLayerViewModel? AppendSmartPathLayers(List<LayerViewModel> splayers)
    {
        // With no smart path layers no group is produced, and the list ends with the owner groups.
        if (splayers.Count == 0) return null;
        var myUserId = AccountService.Account.Id;
        var spManageable = new ManageableLayerViewModel(_annotationService, AccountService, _documentSettingService, _folderLayerService)
        {
            OwnerId = myUserId,
            Name = Localize("takeoff_layer_group"),
            Layers = splayers,
            LayerSelectedCommand = LayerSelectedCommand,
            Visibility = splayers.All(l => l.IsVisible),
            CanEdit = _role.CanEditSmartPathSnapshots(),
            IsEditing = IsEditing,
            IsSmartPathLayer = true
        };

        return spManageable;
    }

    /// <summary>
    /// Called on every rebuild, on ViewWillDisappear and at teardown, so the same items can be
    /// disposed more than once.
    /// </summary>
    private void DisposeManageableLayerViewModels()
    {
        foreach (var manageableLayerViewModel in ManageableLayerViewModels.Safe()) manageableLayerViewModel.Dispose();
    }
}
