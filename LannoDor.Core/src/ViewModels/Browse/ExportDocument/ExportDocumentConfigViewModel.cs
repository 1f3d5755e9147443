/*
 * Drives the download or share dialog that collects the archive type, layer permissions, folder
 * layers and the revision and PDF options before an export. Prepare stores the chosen folder and
 * document ids and subscribes each property to its value in ModalExportDocumentConfigService, so
 * the sub-modals opened by the select commands reach this view through that service. Initialize
 * loads the current project's folder layers, publishes them to the service, and then sets
 * IsInitCompleted, which enables the commands and allows the folder-layer description to be built.
 * Completing or cancelling closes the dialog and then tells the service whether the selection
 * should run.
 */
using Models.Navigation;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services;
using LannoDor.Core.Services.Entities;
using LannoDor.Core.Services.Modals;
using LannoDor.Logging;
using System.Windows.Input;

namespace LannoDor.Core.ViewModels.Browse.ExportDocument
{
    public class ExportDocumentConfigViewModel : BaseViewModel<ExportDocumentConfigNavModel>
    {
        // Fields

        private ArchiveType _archiveType;
        private ExportLayerPermission _layerPermission;
        /// <summary>
        /// Text shown for the selected folder layers. It is built only after initialization
        /// completes.
        /// </summary>
        private string _folderLayersDescription;
        private bool _canSelectFolderLayer;
        private bool _isShare;
        private bool _includeAllRevisions;
        private bool _includeOnlyPdfs;
        /// <summary>
        /// Keeps the complete, permission and folder-layer commands disabled and blocks description
        /// updates until folder layers have been loaded.
        /// </summary>
        private bool _isInitCompleted;
        private Guid[] _folderIds;
        private Guid[] _documentIds;

        // Init

        private readonly IFolderLayerService _folderLayerService;
        private readonly ProjectBrowseService _projectBrowseService;
        private readonly ModalExportDocumentConfigService _exportDocumentConfigService;

        public ExportDocumentConfigViewModel(IFolderLayerService folderLayerService, ProjectBrowseService projectBrowseService, ModalExportDocumentConfigService exportDocumentConfigService)
        {
            _folderLayerService = folderLayerService;
            _projectBrowseService = projectBrowseService;
            _exportDocumentConfigService = exportDocumentConfigService;
        }

        // Props

        public ArchiveType ArchiveType
        {
            get => _archiveType;
            set => SetProperty(ref _archiveType, value);
        }

        public ExportLayerPermission LayerPermission
        {
            get => _layerPermission;
            set
            {
                // LayerPermissions is derived from this value, so its change is raised only when
                // the permission actually changes.
                if (SetProperty(ref _layerPermission, value))
                {
                    RaisePropertyChanged(nameof(LayerPermissions));
                }
            }
        }

        /// <summary>
        /// Maps each value that ToArray returns for the permission to the localized text under
        /// ExportLayerPermission_ plus that value, and joins the texts with a comma and a space.
        /// </summary>
        public string LayerPermissions => string.Join(", ", LayerPermission.ToArray().Select(o => Localize($"ExportLayerPermission_{o}")).ToArray());

        public string FolderLayersDescription
        {
            get => _folderLayersDescription;
            set => SetProperty(ref _folderLayersDescription, value);
        }

        public bool CanSelectFolderLayer
        {
            get => _canSelectFolderLayer;
            set
            {
                // The folder-layer command's enabled state depends on this flag, so it is
                // re-evaluated whenever the flag changes.
                if (SetProperty(ref _canSelectFolderLayer, value))
                {
                    SelectFolderLayerCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public bool IsShare
        {
            get => _isShare;
            set => SetProperty(ref _isShare, value);
        }

        public bool IncludeAllRevisions
        {
            get => _includeAllRevisions;
            set
            {
                // The subscription in Prepare also calls this setter; the change check means a
                // value the view already holds is not written back to the service.
                if (SetProperty(ref _includeAllRevisions, value))
                {
                    // Including all revisions forces RAR. The archive type command stays disabled
                    // while this is on, so no other format can be picked.
                    if (value)
                    {
                        _exportDocumentConfigService.UpdateArchiveType(ArchiveType.RAR);
                    }

                    _exportDocumentConfigService.UpdateIncludeAllRevisions(value);
                    // The null-conditional call keeps the setter from failing if it runs before
                    // the command has been created.
                    SelectArchiveTypeCommand?.RaiseCanExecuteChanged();
                }
            }
        }
        public bool IncludeOnlyPdfs
        {
            get => _includeOnlyPdfs;
            set
            {
                if (SetProperty(ref _includeOnlyPdfs, value))
                {
                    // Turning PDF-only off calls the parameterless UpdateArchiveType without
                    // awaiting it. The archive type modal offers None only while PDF-only is on.
                    if (value is false)
                    {
                        _exportDocumentConfigService.UpdateArchiveType().FireAndForget();
                    }

                    _exportDocumentConfigService.UpdateIncludeOnlyPdfs(value);
                }
            }
        }

        public string Title => IsShare ? Localize("sharealink_dialog_title") : Localize("download_dialog_title");

        public string Subtitle => IsShare ? Localize("sharealink_dialog_subtitle") : Localize("download_dialog_subtitle");

        public ICommand CompleteCommand { get; private set; }

        public ICommand CancelCommand { get; private set; }

        public ICommand SelectArchiveTypeCommand { get; private set; }

        public ICommand SelectLayerPermissionCommand { get; private set; }

        public ICommand SelectFolderLayerCommand { get; private set; }

        private bool IsInitCompleted
        {
            get => _isInitCompleted;

            set
            {
                if (SetProperty(ref _isInitCompleted, value))
                {
                    // The enabled checks of all three commands read IsInitCompleted, so each is
                    // re-evaluated when it changes.
                    CompleteCommand.RaiseCanExecuteChanged();
                    SelectLayerPermissionCommand.RaiseCanExecuteChanged();
                    SelectFolderLayerCommand.RaiseCanExecuteChanged();
                }
            }
        }

        // BaseViewModel

        public override void Prepare(ExportDocumentConfigNavModel parameter)
        {
            _folderIds = parameter.FolderIds;
            _documentIds = parameter.DocumentIds;
            IsShare = parameter.IsShare;
            
            // Each subscription pushes service values into the properties above. Folder-layer ids
            // go through UpdateFolderLayersDescription, which ignores them until initialization
            // completes.
            SubscribeWithPersistence(
                _exportDocumentConfigService.GetAndObserveArchiveType(),
                type => ArchiveType = type
            );
            SubscribeWithPersistence(
                _exportDocumentConfigService.GetAndObserveLayerPermission(),
                permission => LayerPermission = permission
            );
            SubscribeWithPersistence(
                _exportDocumentConfigService.GetAndObserveSelectedFolderLayerIds(),
                ids => UpdateFolderLayersDescription(ids).FireAndForget()
            );
            SubscribeWithPersistence(
                _exportDocumentConfigService.GetAndObserveIncludeAllRevisions(),
                includeAllRevisions => IncludeAllRevisions = includeAllRevisions
            );

            SubscribeWithPersistence(
                _exportDocumentConfigService.GetAndObserveIncludeOnlyPdfs(),
                includeOnlyPdfs => IncludeOnlyPdfs = includeOnlyPdfs
            );
        }

        public override async Task Initialize()
        {
            await base.Initialize();

            // This must finish before IsInitCompleted is set, because the description and the
            // folder-layer command read CanSelectFolderLayer and the layers published here.
            await InitFolderLayers();

            IsInitCompleted = true;
            // Updates that arrived before initialization were dropped, so the description is
            // rebuilt here. With an empty id list it becomes the none text when no layers exist,
            // and an empty string otherwise.
            await UpdateFolderLayersDescription(Array.Empty<Guid>());
        }

        protected override void InitCommands()
        {
            base.InitCommands();

            CompleteCommand = CommandFactory.CreateAsyncCommand(Complete, () => IsInitCompleted);
            CancelCommand = CommandFactory.CreateAsyncCommand(Cancel);
            // Passes the PDF-only flag as an anonymous object whose includeOnlyPdfs member the
            // archive type modal reads in Prepare. The command is disabled while all revisions are
            // included, because RAR is then forced.
            SelectArchiveTypeCommand = CommandFactory.CreateCommand(() => ShowModalViewModel<ExportArchiveTypeConfigViewModel>(false, null, new { includeOnlyPdfs = IncludeOnlyPdfs }), () => IncludeAllRevisions == false);
            SelectLayerPermissionCommand = CommandFactory.CreateCommand(() => ShowModalViewModel<ExportLayerPermissionConfigViewModel>(), () => IsInitCompleted);
            SelectFolderLayerCommand = CommandFactory.CreateCommand(() => ShowModalViewModel<ExportFolderLayerConfigViewModel>(), () => IsInitCompleted && CanSelectFolderLayer);
        }

        // Private

        private async Task InitFolderLayers()
        {
            var projectId = _projectBrowseService.GetCurrentProjectId();
            // Without a project no layers are loaded and CanSelectFolderLayer keeps its false
            // default, so the description shows the none text.
            if (projectId.HasValue == false)
            {
                Logger.Warn($"Unable to export document(s) if there's no project selected");
                return;
            }

            // SyncDown is awaited before GetFolderLayers runs, so the read sees the result of the
            // sync.
            await _folderLayerService.SyncDown(projectId.Value);

            var folderLayers = await _folderLayerService
                .GetFolderLayers(projectId.Value, _folderIds, _documentIds)
                .ToArrayAsync();

            _exportDocumentConfigService.UpdateAvailableFolderLayers(folderLayers);

            // An empty result leaves the folder-layer command disabled.
            CanSelectFolderLayer = folderLayers.Any();
        }

        private async Task UpdateFolderLayersDescription(Guid[] ids)
        {
            if (!IsInitCompleted)
            {
                return;
            }

            if (!CanSelectFolderLayer)
            {
                FolderLayersDescription = Localize("export_document_config_folder_layers_none");
                return;
            }

            // Up to two ids are shown by name and more are shown as a count; three ids give the
            // localized plural text formatted with 3. Names follow the order of the available
            // layers, and an id with no matching layer adds no name.
            var itemsCount = ids.Length;
            if (itemsCount <= 2)
            {
                var selectedIds = ids;
                var availableFolderLayers = await _exportDocumentConfigService.GetAvailableFolderLayers();
                var selectedFolderLayers = availableFolderLayers.Where(folderLayer => selectedIds.Contains(folderLayer.Id));
                var folderLayerNames = selectedFolderLayers.Select(folderLayer => folderLayer.Name).ToArray();
                FolderLayersDescription = string.Join(", ", folderLayerNames);
            }
            else
            {
                FolderLayersDescription = string.Format(Localize("multiselection_x_item_selected_plural"), itemsCount);
            }
        }

        private Task Complete()
        {
            return CloseDialog(shouldExecuteSelection: true);
        }

        private Task Cancel()
        {
            return CloseDialog(shouldExecuteSelection: false);
        }

        private async Task CloseDialog(bool shouldExecuteSelection)
        {
            await NavigationService.Close(this);
            _exportDocumentConfigService.SelectionComplete(shouldExecuteSelection);
        }
    }
}
