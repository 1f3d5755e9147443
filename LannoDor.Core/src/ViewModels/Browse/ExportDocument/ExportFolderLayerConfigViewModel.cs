/*
 * Shows the folder layers found for the export as a multi-select list and records each pick in
 * ModalExportDocumentConfigService. Initialize reads the available layers and the selected ids
 * from that service, resolves each layer's folder path through IFolderService, and marks a layer
 * as selected when its id is stored. Tapping a layer toggles it and appends or removes its id, and
 * the parent dialog subscribes to those ids to refresh its description.
 */
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Services.Modals;
using System.Windows.Input;

namespace LannoDor.Core.ViewModels.Browse.ExportDocument
{
    public class ExportFolderLayerConfigViewModel : BaseViewModel
    {
        private readonly ModalExportDocumentConfigService _exportDocumentConfigService;
        private readonly IFolderService _folderService;

        public ExportFolderLayerConfigViewModel(ModalExportDocumentConfigService exportDocumentConfigService, IFolderService folderService)
        {
            _exportDocumentConfigService = exportDocumentConfigService;
            _folderService = folderService;
        }

        public ObservableList<SelectableExportFolderLayerViewModel> FolderLayers { get; } = [];

        public ICommand FolderLayerSelectedCommand { get; private set; }

        public override async Task Initialize()
        {
            await base.Initialize();

            var folderLayers = await _exportDocumentConfigService.GetAvailableFolderLayers();
            var selectedIds = await _exportDocumentConfigService.GetSelectedFolderLayerIds();

            var folderLayerVMs = await folderLayers.SelectAsync(async folderLayer =>
            {
                var path = await _folderService.GetFolderPath(folderLayer.FolderId);
                var selected = selectedIds.Contains(folderLayer.Id);
                return new SelectableExportFolderLayerViewModel(folderLayer, path) { Selected = selected };
            });

            // The whole list is replaced at once, after every path has been resolved.
            FolderLayers.ReplaceAll(folderLayerVMs);
        }

        protected override void InitCommands()
        {
            base.InitCommands();

            FolderLayerSelectedCommand = CommandFactory.CreateAsyncCommand<SelectableExportFolderLayerViewModel>(SelectFolderLayer);
        }

        private async Task SelectFolderLayer(SelectableExportFolderLayerViewModel selectedFolderLayer)
        {
            // The flag flips first and its new value chooses the service call, so the item and the
            // stored ids stay in step.
            selectedFolderLayer.Selected = !selectedFolderLayer.Selected;
            if (selectedFolderLayer.Selected)
            {
                await _exportDocumentConfigService.AppendSelectedFolderLayerId(selectedFolderLayer.Id);
            }
            else
            {
                await _exportDocumentConfigService.RemoveSelectedFolderLayerId(selectedFolderLayer.Id);
            }
        }
    }
}
