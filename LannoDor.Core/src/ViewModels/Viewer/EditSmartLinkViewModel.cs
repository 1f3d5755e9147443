/*
 * Lets the user point an existing smart link at a different document or delete it. Prepare must
 * set Hyperlink first, because Context and Initialize both read it. Initialize loads the source
 * document's siblings, either from its parent folder or from the project root, ordered by the
 * project's document order patterns, and preselects the current target. It keeps the resulting
 * viewer-supported list as the base for search filtering. Update and Delete call the smart link
 * service, publish a messenger message and close the view, or show an error alert if the call
 * fails.
 */
using Diacritics.Extensions;

using MvvmCross.Commands;
using MvvmCross.ViewModels;
using MvvmCross.Plugin.Messenger;

using LannoDor.Core.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages;
using LannoDor.Core.PlatformIntegrations;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.Browse;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

using Models.Navigation;


namespace LannoDor.Core.ViewModels.Viewer
{
    public class EditSmartLinkViewModel : BaseViewModel<ParsedHyperlink>, IHasCallingViewModel<DocumentViewerViewModel>
    {
        private readonly DocumentService _documentService;
        private readonly IFolderService _folderService;
        private readonly ProjectService _projectService;
        private readonly ISmartlinkService _smartlinkService;
        private readonly SearchService _searchService;
        private readonly IAsyncAlert _asyncAlert;

        private ParsedHyperlink _hyperlink;
        private string _searchQuery;
        private DocumentItemViewModel[] _unfilteredDocuments;
        private DocumentItemViewModel _selectedDocument;
        private ObservableList<DocumentItemViewModel> _documents = new ObservableList<DocumentItemViewModel>();
        private ICommand _documentSelected;
        private ICommand _update;
        private ICommand _delete;

        public EditSmartLinkViewModel(DocumentService documentService,
                                      IFolderService folderService,
                                      ProjectService projectService,
                                      ISmartlinkService smartlinkService,
                                      SearchService searchService,
                                      IAsyncAlert asyncAlert)
        {
            _documentService = documentService;
            _folderService = folderService;
            _projectService = projectService;
            _smartlinkService = smartlinkService;
            _searchService = searchService;
            _asyncAlert = asyncAlert;
        }

        /// <summary>
        /// Uses the hyperlink id as the view context, so Hyperlink must already be set when this is
        /// read.
        /// </summary>
        public override string Context => Hyperlink.Id.ToString();

        /// <summary>
        /// The legacy navigation path carries the hyperlink serialized under the "hyperlink" key.
        /// </summary>
        public override void Prepare(LegacyNavigationModel parameter) => Hyperlink = parameter.Get("hyperlink", l => l.Deserialize<ParsedHyperlink>());

        public override void Prepare(ParsedHyperlink parameter) => Hyperlink = parameter;

        public override async Task Initialize()
        {
            await base.Initialize();

            var sourceDocument = await _documentService.GetDocument(Hyperlink.SourceDocumentId);

            //if needed, figure out the folder where this document is
            IEnumerable<LannoDor.Client.Entities.Document> surroundingDocuments;
            // A document with a parent folder is listed with that folder's documents; a root-level
            // document is listed with the project's root documents.
            if (sourceDocument.ParentFolderId != null)
            {
                var folder = await _folderService.GetFolder(sourceDocument.ParentFolderId.Value, true);
                var project = await _projectService.GetSimpleProject(sourceDocument.ProjectId);

                // ToArray sorts the sequence once here instead of again on each later enumeration.
                surroundingDocuments = folder.Documents.SortByPatternsAndName(x => x.Name, project.DocumentOrderPatterns).ToArray();
            }
            //otherwise just use the root docs
            else
            {
                var project = await _projectService.GetProject(sourceDocument.ProjectId, true);

                surroundingDocuments = project.Documents.SortByPatternsAndName(x => x.Name, project.DocumentOrderPatterns).ToArray();
            }

            if (Hyperlink.TargetDocumentId != null)
            {
                var target = await _documentService.GetDocument(Hyperlink.TargetDocumentId.Value);
                // SelectedDocument is set before RefreshList runs, so RefreshList can mark the
                // matching list item. The two are separate instances, so the match is made by
                // Document.Id.
                SelectedDocument = DocumentItemViewModel.Create(target, Services.Entities.StorageInfo.Empty);
            }

            RefreshList(surroundingDocuments.Select(x => DocumentItemViewModel.Create(x, Services.Entities.StorageInfo.Empty)));

            // The snapshot is taken after RefreshList, so it holds only viewer-supported
            // documents, and every search filters this fixed list rather than the current one.
            _unfilteredDocuments = Documents.ToArray();
        }

        private void RefreshList(IEnumerable<DocumentItemViewModel> documents)
        {
            if (Documents.Any())
                Documents.Clear();

            // Documents the viewer cannot open are dropped here on every refresh, filtered or not.
            foreach (var document in documents.Where(d => d.IsViewerSupported))
            {
                //reapply selected value on refresh
                if (SelectedDocument?.Document.Id == document.Document.Id)
                {
                    document.Selected = true;
                }

                Documents.Add(document);
            }
        }

        public ParsedHyperlink Hyperlink { get => _hyperlink; set => SetProperty(ref _hyperlink, value); }

        public string SearchQuery
        {
            get => _searchQuery;
            set
            {
                if (SetProperty(ref _searchQuery, value))
                {
                    // The setter cannot await, so each change of query starts its own filter run
                    // without waiting for it.
                    Filter(_searchQuery).FireAndForget();
                }
            }
        }

        private async Task Filter(string query)
        {
            // Matching runs on a worker thread, but the list is rebuilt on the main thread because
            // Documents is an observable list.
            await Task.Run(() =>
            {
                var searchResults = _unfilteredDocuments.FilterBySearchPatterns<DocumentItemViewModel>(query);

                Dispatcher.ExecuteOnMainThreadAsync(() =>
                {
                    RefreshList(searchResults);
                });
            });
        }

        public ObservableList<DocumentItemViewModel> Documents { get => _documents; set => SetProperty(ref _documents, value); }

        public DocumentItemViewModel SelectedDocument { get => _selectedDocument; set => SetProperty(ref _selectedDocument, value); }

        /// <summary>
        /// Every flagged item is cleared and the tapped item is then toggled, so the tapped item
        /// always ends up as the only one selected, even if it was already selected.
        /// </summary>
        public ICommand DocumentSelected => _documentSelected ?? (_documentSelected = new MvxCommand<DocumentItemViewModel>((item) =>
        {
            SelectedDocument = item;

            foreach (var document in Documents.Where(x => x.Selected))
                document.Selected = false;

            item.Selected = !item.Selected;
        }));

        public ICommand Update => _update ?? (_update = new MvxAsyncCommand(async () =>
        {
            // Without a selection there is no target, so the user gets an alert and nothing is
            // sent.
            if (SelectedDocument == null)
            {
                await _asyncAlert.ShowSystem(Localize("error"), Localize("target_document_required"), Localize("ok"));
                return;
            }

            try
            {
                // The service receives the selected document's name, not its id, and returns the
                // updated link that goes into the message.
                var updated = await _smartlinkService.UpdateHyperlink(Hyperlink.Id, SelectedDocument.Document.Name);
                _messenger.Publish(new SmartLinkUpdated(this, updated));

                await NavigationService.Close(this);
            }
            catch(Exception)
            {
                // On failure the view stays open. The alert is not awaited, so the command
                // finishes at once.
                _asyncAlert.ShowSystem(Localize("error"), Localize("cannot_update_smartlink"), Localize("ok")).FireAndForget();
            }
        }));

        public ICommand Delete => _delete ?? (_delete = new MvxAsyncCommand(async () =>
        {
            // Deletion only goes ahead when the user confirms with "yes".
            var shouldContinue = await _asyncAlert.ShowSystem(Localize("delete_smartlink"), Localize("delete_smartlink_confirmation"), Localize("yes"), Localize("no"));
            if (!shouldContinue)
            {
                return;
            }

            try
            {
                await _smartlinkService.DeleteSmartlink(Hyperlink.Id);
                _messenger.Publish(new SmartLinkDeleted(this, Hyperlink));
                // Closes with Context, which is the hyperlink id string.
                Close(Context);
            }
            catch(Exception)
            {
                _asyncAlert.ShowSystem(Localize("error"), Localize("cannot_delete_smartlink"), Localize("ok")).FireAndForget();
            }
        }));

        public DocumentViewerViewModel CallingViewModel { get ; set ; }
    }
}
