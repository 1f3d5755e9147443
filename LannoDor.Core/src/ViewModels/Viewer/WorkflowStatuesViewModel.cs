/*
 * Screen listing a document's revisions, opened from DocumentViewerViewModel, which it reaches
 * through CallingViewModel. Prepare deserializes the document from the navigation model, and
 * IsCurrentRevision reads from that document, so it needs Prepare to have run first. Selecting a
 * revision runs that item's Action when it has one. When the screen disappears, it clears the
 * caller's IsRevisionsShown flag.
 */
using LannoDor.Client.Entities;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace LannoDor.Core.ViewModels.Viewer
{
    public class WorkflowStatuesViewModel : BaseViewModel, IHasCallingViewModel<DocumentViewerViewModel>
    {
        private readonly IWorkflowService _workflowService;

        public WorkflowStatuesViewModel(IWorkflowService workflowService)
        {
            _workflowService = workflowService;
        }

        Document _document;
        public Document Document => _document;

        public override void Prepare(global::Models.Navigation.LegacyNavigationModel parameter)
        {
            _document = parameter.Get("document", d => d.Deserialize<Document>());
        }

        public bool IsCurrentRevision
        {
            get => _document.IsCurrentRevision;
        }

        /// <summary>
        /// Computed from the current list on each read, so it counts a list assigned through
        /// Revisions.
        /// </summary>
        public int RevisionsCount => _revisions.Count;

        private ObservableList<RevisionItem> _revisions = new ObservableList<RevisionItem>();
        public ObservableList<RevisionItem> Revisions
        {
            get
            {
                return _revisions;
            }

            set
            {
                SetProperty(ref _revisions, value, nameof(Revisions));
            }
        }

        ICommand _revisionSelected;
        public ICommand RevisionSelected => _revisionSelected ?? (_revisionSelected = new MvvmCross.Commands.MvxAsyncCommand<RevisionItem>(
            async (revision) =>
            {
                // Items without an action are ignored.
                if (revision.Action == null) return;

                await revision.Action();
            }
            ));

        public override void ViewWillDisappear()
        {
            base.ViewWillDisappear();

            // The flag is cleared only when a caller was set, since CallingViewModel can be null.
            if (CallingViewModel != null)
            {
                CallingViewModel.IsRevisionsShown = false;
            }
        }

        public DocumentViewerViewModel CallingViewModel { get; set; }

        /// <summary>
        /// Closes this screen first, then has the caller load the given document starting at page
        /// 1, with the load task wrapped by Safe.
        /// </summary>
        async Task ChangeRevision(Guid documentId)
        {
            await NavigationService.Close(this);
            
            await CallingViewModel.LoadDocument(documentId, 1, true, false, false, true).Safe();
        }
    }
}
