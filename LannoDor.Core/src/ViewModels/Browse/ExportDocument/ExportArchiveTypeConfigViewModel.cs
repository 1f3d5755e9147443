/*
 * Shows the archive formats an export can use in a modal and keeps one of them marked as selected.
 * Prepare reads the includeOnlyPdfs flag from navigation. Initialize builds RAR and ZIP items,
 * adds None when that flag is set, and marks the item that matches the archive type stored in
 * ModalExportDocumentConfigService. Picking an item clears every other item and writes the choice
 * back to that service.
 */
using Models.Navigation;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Services;
using LannoDor.Core.Services.Modals;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace LannoDor.Core.ViewModels.Browse.ExportDocument;

public class ExportArchiveTypeConfigViewModel : BaseViewModel
{
    private readonly ObservableCollection<SelectableArchiveTypeViewModel> _archiveTypes = [];

    private bool _includeOnlyPdfs;

    private readonly ModalExportDocumentConfigService _exportDocumentConfigService;

    public ExportArchiveTypeConfigViewModel(ModalExportDocumentConfigService exportDocumentConfigService)
    {
        _exportDocumentConfigService = exportDocumentConfigService;
    }

    public ObservableCollection<SelectableArchiveTypeViewModel> ArchiveTypes => _archiveTypes;

    public ICommand ArchiveTypeSelectedCommand { get; private set; }

    public override void Prepare(LegacyNavigationModel parameter)
    {
        _includeOnlyPdfs = parameter.Get<bool>("includeOnlyPdfs", b => b.SafeToBool());
    }

    public override async Task Initialize()
    {
        await base.Initialize();
        
        _archiveTypes.Add(new(ArchiveType.RAR));
        _archiveTypes.Add(new(ArchiveType.ZIP));

        // None is offered only for a PDF-only export; if None is stored while this flag is off, no
        // item matches and nothing appears selected.
        if (_includeOnlyPdfs)
        {
            _archiveTypes.Add(new(ArchiveType.None));
        }

        var selectedArchiveType = await _exportDocumentConfigService.GetArchiveType();
        var selectedArchiveTypeVm = _archiveTypes.FirstOrDefault(t => t.ArchiveType == selectedArchiveType);
        if (selectedArchiveTypeVm != null)
        {
            selectedArchiveTypeVm.Selected = true;
        }
    }

    protected override void InitCommands()
    {
        base.InitCommands();

        ArchiveTypeSelectedCommand = CommandFactory.CreateCommand<SelectableArchiveTypeViewModel>(SelectArchiveType);
    }

    private void SelectArchiveType(SelectableArchiveTypeViewModel selectedArchiveType)
    {
        foreach (var archiveType in ArchiveTypes)
        {
            // Items are compared by reference, so only the tapped item ends up selected, even when
            // it was already selected.
            archiveType.Selected = archiveType == selectedArchiveType;
        }

        _exportDocumentConfigService.UpdateArchiveType(selectedArchiveType.ArchiveType);
    }
}
