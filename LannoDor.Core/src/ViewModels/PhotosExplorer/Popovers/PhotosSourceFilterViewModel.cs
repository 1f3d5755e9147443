/*
 * Popover that picks the list source for the photos explorer. It shows localized document and
 * folder titles, passes the chosen source back to the calling explorer and closes itself.
 */
using LannoDor.Core.Extensions;

namespace LannoDor.Core.ViewModels.PhotosExplorer.Popovers
{
    public class PhotosSourceFilterViewModel : BrowseListSourceFilterViewModel,
    IHasCallingViewModel<PhotosExplorerViewModel>
    {

        public PhotosExplorerViewModel CallingViewModel { get; set; }


        public override string DocumentTitle => string.Format(Localize("photos_document_title"), DocumentName);
        public override string FolderTitle => string.Format(Localize("photos_folder_title"), FolderName);

        /// <summary>
        /// CallingViewModel must be set before a source is selected. The command runs only if it
        /// can execute, and the popover closes either way.
        /// </summary>
        protected override void SelectListSource(BrowseListSource listSource)
        {
            CallingViewModel.SelectListSourceCommand.ExecuteIfPossible(listSource);
            NavigationService.Close(this);
        }
    }
}
