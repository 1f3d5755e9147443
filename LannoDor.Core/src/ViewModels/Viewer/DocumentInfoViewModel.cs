/*
 * Shows details of one document: page count, version, the current page, its path and its tag
 * names. Prepare deserializes the document and the current page number from the navigation
 * parameters. Initialize then fetches the path and the tags by the document's Id, so it needs
 * Prepare to have run first. When the view disappears, it resets the calling viewer's
 * IsDocumentInfoShown flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LannoDor.Client.Entities;
using MvvmCross.Localization;
using Models.Navigation;
using LannoDor.Core.Extensions;
using LannoDor.Core.Services;
using Extensions;

namespace LannoDor.Core.ViewModels.Viewer;

public class DocumentInfoViewModel : BaseViewModel, IHasCallingViewModel<DocumentViewerViewModel>
{
    private readonly DocumentService _documentService;

    private int _currentPage;
    private string _path;
    private List<string> _tagStrings;

    private Document _document;

    public DocumentInfoViewModel(DocumentService documentService)
    {
        _documentService = documentService;
    }

    public override void Prepare(LegacyNavigationModel parameter)
    {
        Document = parameter.Get("document", d => d.Deserialize<Document>());
        // This value is used only by CurrentPage, and no property change is raised for it.
        _currentPage = parameter.Get("currentPage", cp => cp.SafeToInt());
    }

    public override async Task Initialize()
    {
        await base.Initialize();

        Path = await _documentService.GetDocumentPath(_document.Id);

        var tags = await _documentService.GetDocumentTags(_document.Id);
        TagStrings = tags.Select(t => t.Name).ToList();
    }

    public int PageCount => _document.PageCount;
    public string VersionName => _document.VersionName;
    public DateTimeOffset VersionDate => _document.VersionDate;

    /// <summary>
    /// The localized format receives the current page as argument 0 and the total page count as
    /// argument 1, for example 3 and 12.
    /// </summary>
    public string CurrentPage => string.Format(Localize("documentinfo_current_page_format"), _currentPage, _document.PageCount);

    public string Path
    {
        get => _path;
        set => SetProperty(ref _path, value);
    }

    public List<string> TagStrings
    {
        get => _tagStrings;
        set => SetProperty(ref _tagStrings, value);
    }

    public Document Document
    {
        get => _document;
        set => SetProperty(ref _document, value);
    }

    public override void ViewWillDisappear()
    {
        base.ViewWillDisappear();

        // CallingViewModel is checked first because it stays null unless the opener assigns it.
        if (CallingViewModel is not null)
        {
            CallingViewModel.IsDocumentInfoShown = false;
        }
    }

    public DocumentViewerViewModel CallingViewModel { get; set; }
}
