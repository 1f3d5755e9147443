/*
 * Menu popover that leads from the current document context to either the issues list or the
 * photos explorer. Prepare reads the project, folder and document identifiers and the document
 * name from legacy navigation parameters. InitCommands binds the two toggle commands. Each command
 * closes this popover first, then loads the folder when a folder id exists so its name can be
 * passed along, and opens the target modally with all values passed as strings.
 */
using Models.Navigation;
using MvvmCross.ViewModels;
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.ViewModels.IssueTracking;
using LannoDor.Core.ViewModels.PhotosExplorer;
using System;
using System.Windows.Input;

namespace LannoDor.Core.ViewModels.Viewer.Popovers;

public class IssuesPhotoMenuViewModel : BaseViewModel
{
    private Guid _projectId;
    private Guid? _folderId;
    private Guid? _documentId;
    private Guid? _documentRevisionOf;
    private string _documentName;

    private readonly IFolderService _folderService;

    public ICommand ToggleIssuesView { get; private set; }

    public ICommand TogglePhotosExplorer { get; private set; }
    
    public IssuesPhotoMenuViewModel(IFolderService folderService)
    {
        _folderService = folderService;
    }

    public override void Prepare(LegacyNavigationModel parameter)
    {
        // Only projectId is parsed as a non-nullable Guid; the other ids stay null when their
        // parameter does not convert.
        _projectId = parameter.Get("projectId", (string p) => p.SafeToGuid());
        _documentName = parameter.Get("documentName");
        _documentId = parameter.Get("documentId", (string d) => d.SafeToNullableGuid());
        _documentRevisionOf = parameter.Get("documentRevisionOf", (string dro) => dro.SafeToNullableGuid());
        _folderId = parameter.Get("folderId", (string f) => f.SafeToNullableGuid());
    }

    protected override void InitCommands()
    {
        base.InitCommands();

        // Both commands are created here rather than in the constructor, so they stay null until
        // InitCommands runs.
        ToggleIssuesView = CommandFactory.CreateAsyncCommand(NavigateToIssues);
        TogglePhotosExplorer = CommandFactory.CreateAsyncCommand(NavigateToPhotosExplorer);
    }

    private async System.Threading.Tasks.Task NavigateToIssues()
    {
        await NavigationService.Close(this);
        // The folder is fetched only to supply its name; without a folder id, folderName is passed
        // as null.
        Folder folder = _folderId.HasValue ? await _folderService.GetSimpleFolder(_folderId.Value) : null;
        ShowModalViewModel<IssuesViewModel>(true, parameterValuesObject: new
        {
            documentId = _documentId?.ToString(),
            documentRevisionOf = _documentRevisionOf?.ToString(),
            documentName = _documentName,
            folderId = _folderId?.ToString(),
            folderName = folder?.Name
        });
    }

    private async System.Threading.Tasks.Task NavigateToPhotosExplorer()
    {
        await NavigationService.Close(this);
        Folder folder = _folderId.HasValue ? await _folderService.GetSimpleFolder(_folderId.Value) : null;
        // The explorer receives projectId but no documentRevisionOf, while the issues view
        // receives documentRevisionOf but no projectId.
        ShowModalViewModel<PhotosExplorerViewModel>(true, parameterValuesObject: new
        {
            projectId = _projectId.ToString(),
            folderId = _folderId?.ToString(),
            folderName = folder?.Name,
            documentId = _documentId?.ToString(),
            documentName = _documentName
        });
    }
}
