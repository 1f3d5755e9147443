/*
 * Lets the user toggle which layer permission types go into the export. Init fills the list with
 * Public, Private and Shared items. Initialize then reads the stored permission from
 * ModalExportDocumentConfigService and marks every item whose flag that permission contains. Each
 * tap flips one item and adds or removes its flag in the service, and the parent dialog shows the
 * result in its LayerPermissions text.
 */
using LannoDor.Core.Services;
using LannoDor.Core.Services.Modals;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace LannoDor.Core.ViewModels.Browse.ExportDocument
{
    public class ExportLayerPermissionConfigViewModel : BaseViewModel
    {
        private readonly ObservableCollection<SelectableExportLayerPermissionViewModel> _layerPermissions = [];

        private readonly ModalExportDocumentConfigService _exportDocumentConfigService;

        public ExportLayerPermissionConfigViewModel(ModalExportDocumentConfigService exportDocumentConfigService)
        {
            _exportDocumentConfigService = exportDocumentConfigService;
        }

        public ObservableCollection<SelectableExportLayerPermissionViewModel> LayerPermissions => _layerPermissions;

        public ICommand LayerPermissionSelectedCommand { get; private set; }

        /// <summary>
        /// Initialize only marks items already in the list, so this must run before it for any item
        /// to appear or be marked.
        /// </summary>
        public void Init()
        {
            _layerPermissions.Add(new(Services.Entities.ExportLayerPermission.Public));
            _layerPermissions.Add(new(Services.Entities.ExportLayerPermission.Private));
            _layerPermissions.Add(new(Services.Entities.ExportLayerPermission.Shared));
        }

        public override async Task Initialize()
        {
            await base.Initialize();

            var selectedLayerPermission = await _exportDocumentConfigService.GetLayerPermission();
            foreach (var layerPermission in _layerPermissions)
            {
                // HasFlag treats the stored value as a combination: with Public and Shared stored,
                // those two items are selected and Private is not.
                layerPermission.Selected = selectedLayerPermission.HasFlag(layerPermission.LayerPermission);
            }
        }

        protected override void InitCommands()
        {
            base.InitCommands();

            LayerPermissionSelectedCommand = CommandFactory.CreateAsyncCommand<SelectableExportLayerPermissionViewModel>(SelectLayerPermission);
        }

        private async Task SelectLayerPermission(SelectableExportLayerPermissionViewModel selectedLayerPermission)
        {
            // The item's new state decides whether its flag is appended to the stored permission
            // or removed from it.
            selectedLayerPermission.Selected = !selectedLayerPermission.Selected;
            if (selectedLayerPermission.Selected)
            {
                await _exportDocumentConfigService.AppendLayerPermission(selectedLayerPermission.LayerPermission);
            }
            else
            {
                await _exportDocumentConfigService.RemoveLayerPermission(selectedLayerPermission.LayerPermission);
            }
        }
    }
}
