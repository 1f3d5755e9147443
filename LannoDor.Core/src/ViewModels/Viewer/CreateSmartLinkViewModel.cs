/*
 * Lets the user pick a target document from the source document's siblings to complete a parsed
 * hyperlink as a smart link. Prepare stores the hyperlink. StartAsync loads the source document,
 * then either its parent folder's documents or, when it has no parent folder, the whole project's
 * documents, sorted by the project's order patterns, and keeps a snapshot for searching. Setting
 * SearchQuery filters that snapshot on a background thread and refills Documents on the main
 * thread. Create writes the chosen document into the hyperlink, saves it, publishes
 * SmartLinkUpdated and closes; Cancel publishes SmartLinkDeleted and closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using LannoDor.Client;
using LannoDor.Client.Entities;
using LannoDor.Core.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Helpers;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.Browse;
using LannoDor.Settings;
using ISmartlinkService = LannoDor.Core.Interfaces.ISmartlinkService;

namespace LannoDor.Core.ViewModels.Viewer;

public class CreateSmartLinkViewModel : BaseViewModel<ParsedHyperlink>
{
    private readonly DocumentService _documentService;
    private readonly IFolderService _folderService;
    private readonly ProjectService _projectService;
    private readonly ISmartlinkService _smartlinkService;
    private readonly IAsyncAlert _asyncAlert;

    private ParsedHyperlink _hyperlink;
    /// <summary>
    /// Set in StartAsync and passed to the smart link service by Create, so Create depends on
    /// StartAsync having completed.
    /// </summary>
    private Document CurrentDocument { get; set; }
    private string _searchQuery;
    /// <summary>
    /// Search always filters this snapshot rather than the currently shown Documents, so each query
    /// starts from the full list, not from the previous result.
    /// </summary>
    private DocumentItemViewModel[] _unfilteredDocuments;

    private ObservableList<DocumentItemViewModel> _documents = new();
    private DocumentItemViewModel _selectedDocument;
    private ICommand _documentSelected;
    private ICommand _create;
    private ICommand _cancel;
    
    public CreateSmartLinkViewModel(
        DocumentService documentService,
        IFolderService folderService,
        ProjectService projectService,
        ISmartlinkService smartlinkService,
        IAsyncAlert asyncAlert)
    {
        _documentService = documentService;
        _folderService = folderService;
        _projectService = projectService;
        _smartlinkService = smartlinkService;
        _asyncAlert = asyncAlert;
    }

    public override void Prepare(ParsedHyperlink parameter)
    {
        Hyperlink = parameter;
    }

    public override async Task StartAsync()
    {
        await base.StartAsync();

        // Hyperlink must already be set by Prepare, because its SourceDocumentId picks the
        // document to load.
        CurrentDocument = await _documentService.GetDocument(Hyperlink.SourceDocumentId, null);

        IEnumerable<Document> surroundingDocuments;
        
        // The order patterns always come from the project; only the source of the document list
        // changes with whether a parent folder exists.
        if (CurrentDocument.ParentFolderId.HasValue)
        {
            var folder = await _folderService.GetFolder(CurrentDocument.ParentFolderId.Value, true);
            var project = await _projectService.GetSimpleProject(CurrentDocument.ProjectId);
            surroundingDocuments = folder.Documents.SortByPatternsAndName(x => x.Name, project.DocumentOrderPatterns)
                .ToArray();
        }
        else
        {
            var project = await _projectService.GetProject(CurrentDocument.ProjectId, true);
            surroundingDocuments = project.Documents.SortByPatternsAndName(x => x.Name, project.DocumentOrderPatterns)
                .ToArray();
        }

        RefreshList(surroundingDocuments.Select(x => DocumentItemViewModel.Create(x, Services.Entities.StorageInfo.Empty)));
        // Taken after RefreshList, so the snapshot already excludes documents whose
        // IsViewerSupported is false.
        _unfilteredDocuments = Documents.ToArray();
    }

    #region Search

    private async Task Filter(string query)
    {
        await Task.Run(() =>
        {
            var searchResults = _unfilteredDocuments.FilterBySearchPatterns<DocumentItemViewModel>(query);

            // The returned task is not awaited, so the task from Filter can complete before the
            // list is refilled.
            Dispatcher.ExecuteOnMainThreadAsync(() =>
            {
                RefreshList(searchResults);
            });
        });
    }

    /// <summary>
    /// Clears and refills the same collection instance instead of replacing it. Entries that are
    /// not viewer-supported are dropped, and the entry whose document Id matches SelectedDocument
    /// is marked Selected again, so the highlight stays after filtering.
    /// </summary>
    private void RefreshList(IEnumerable<DocumentItemViewModel> documents)
    {
        if (Documents.Any())
        {
            Documents.Clear();
        }

        var foundDocuments = documents.Where(d => d.IsViewerSupported);

        foreach (var item in foundDocuments)
        {
            if (SelectedDocument is not null && item.Document.Id == SelectedDocument?.Document.Id)
            {
                item.Selected = true;
            }
            Documents.Add(item);
        }
    }

    #endregion

    public ParsedHyperlink Hyperlink
    {
        get => _hyperlink;
        set => SetProperty(ref _hyperlink, value);
    }

    public string SearchQuery
    {
        get => _searchQuery;
        set
        {
            // SetProperty returns true only when the value actually changed, so setting the same
            // text again does not filter again.
            if (SetProperty(ref _searchQuery, value))
            {
                // The setter returns at once, and the list refreshes later when the filter
                // completes.
                Filter(_searchQuery).FireAndForget();
            }
        }
    }

    public ObservableList<DocumentItemViewModel> Documents
    {
        get => _documents;
        set => SetProperty(ref _documents, value);
    }

    public DocumentItemViewModel SelectedDocument
    {
        get => _selectedDocument;
        set => SetProperty(ref _selectedDocument, value);
    }

    public ICommand DocumentSelected =>
        _documentSelected ??= new MvxCommand<DocumentItemViewModel>(item =>
        {
            SelectedDocument = item;
            // For an item taken from Documents, this loop clears its flag first, so the toggle
            // below always leaves it selected. Tapping it again keeps it selected.
            foreach (var doc in Documents.Where(x => x.Selected))
            {
                doc.Selected = false;
            }
            item.Selected = !item.Selected;
        });

    public ICommand Create =>
        _create ??= new MvxAsyncCommand(async () =>
        {
            // Without a selection the user only sees an alert, and the view stays open.
            if (SelectedDocument is null)
            {
                await _asyncAlert.ShowSystem(Localize("error"), Localize("target_document_required"), Localize("ok"));
                return;
            }
            
            try
            {
                using (Progress(true, true, "progress_loading"))
                {
                    // The link text is replaced by the target document's name. Both fields are
                    // changed on the shared Hyperlink object before saving.
                    Hyperlink.RawText = SelectedDocument.Document.Name;
                    Hyperlink.TargetDocumentId = SelectedDocument.Document.Id;
                    await _smartlinkService.CreateHyperlink(Hyperlink, CurrentDocument);
                }

                // Reached only if CreateHyperlink does not throw. On failure the exception is
                // logged and an alert is shown without awaiting it. The view then stays open, and
                // Hyperlink keeps the RawText and TargetDocumentId written above.
                _messenger.Publish(new SmartLinkUpdated(this, Hyperlink, true));
                await NavigationService.Close(this);
            }
            catch (Exception ex)
            {
                ex.LogException();
                _asyncAlert.ShowSystem(Localize("error"), Localize("cannot_create_smartlink"), Localize("ok")).FireAndForget();
            }
        });

    public ICommand Cancel =>
        _cancel ??= new MvxCommand(() =>
        {
            // Cancelling reports the hyperlink as deleted, and the close call is not awaited.
            _messenger.Publish(new SmartLinkDeleted(this, Hyperlink));
            NavigationService.Close(this);
        });
}
