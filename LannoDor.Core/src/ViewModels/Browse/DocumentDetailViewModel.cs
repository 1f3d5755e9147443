/*
 * Shows the details of one document together with its project's storage info and its download
 * state, and can open the document in the viewer. Prepare stores the document id and whether
 * opening the viewer is allowed. ReadyAsync then loads the document, its project's storage info
 * and its download item, and combines them into one DocumentItemViewModel for binding.
 * OpenInViewer closes this view and shows the viewer for the same id, but only when the navigation
 * model allowed it.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmCross.Commands;
using LannoDor.Client.Entities;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.Viewer;
using Models.Navigation;
using LannoDor.Core.Services.Entities;

namespace LannoDor.Core.ViewModels.Browse
{
    public class DocumentDetailViewModel : BaseViewModel<DocumentDetailNavModel>
    {
        private readonly DocumentService _documentService;
        private readonly ProjectService _projectService;
        private readonly DocumentDownloadService _documentDownloadService;

        private Guid _documentId;
        private bool _shouldAllowNavigationToViewer;
        public DocumentDetailViewModel(DocumentService documentService, ProjectService projectService, DocumentDownloadService documentDownloadService)
        {
            _documentService = documentService;
            _projectService = projectService;
            _documentDownloadService = documentDownloadService;
        }

        public override void Prepare(DocumentDetailNavModel parameter)
        {
            _documentId = parameter.DocumentId;
            _shouldAllowNavigationToViewer = parameter.ShowAllowNavigationToViewer;
        }

        public override async Task ReadyAsync()
        {
            await base.ReadyAsync();
            var document = await _documentService.GetDocument(_documentId);
            // The storage lookup needs document.ProjectId, so it has to come after the document
            // load.
            var storageInfo = await _projectService.GetStorageInfo(document.ProjectId);
            var downloadedItem = await _documentDownloadService.GetDownloadItem(_documentId);

            // Until this assignment the property is null; SetProperty raises the change
            // notification so the bound view fills in.
            DocumentItemViewModel = DocumentItemViewModel.Create(document, storageInfo, downloadedItem);
        }

        DocumentItemViewModel _documentItemViewModel;
        public DocumentItemViewModel DocumentItemViewModel
        {
            get
            {
                return _documentItemViewModel;
            }
            set
            {
                SetProperty(ref _documentItemViewModel, value);
            }
        }

        private ICommand _openInViewer;
        public ICommand OpenInViewer
        {
            get
            {
                return _openInViewer ?? (_openInViewer = new MvxCommand(() =>
                {
                    // When viewer navigation was not allowed, the command does nothing and shows
                    // no message.
                    if (!_shouldAllowNavigationToViewer)
                    {
                        return;
                    }

                    // The detail view is closed first, so the viewer replaces it rather than
                    // opening on top of it.
                    NavigationService.Close(this);
                    ShowViewModel<DocumentViewerViewModel, DocumentViewerNavModel>(new DocumentViewerNavModel { DocumentId = _documentId });
                }));
            }
        }
    }
}
