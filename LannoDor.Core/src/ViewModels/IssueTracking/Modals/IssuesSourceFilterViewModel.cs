/*
 * Source-filter dialog for issues that supplies localized document and folder titles. When a list
 * source is chosen, it hands that source to the calling IssuesViewModel and then closes itself.
 */
using LannoDor.Core.Extensions;
using LannoDor.Core.ViewModels.Browse;

namespace LannoDor.Core.ViewModels.IssueTracking.Modals
{
    public class IssuesSourceFilterViewModel : BrowseListSourceFilterViewModel, IHasCallingViewModel<IssuesViewModel>
    {
        public IssuesViewModel CallingViewModel { get; set; }

        public override string DocumentTitle => string.Format(Localize("issues_document_title"), DocumentName);

        public override string FolderTitle => string.Format(Localize("issues_folder_title"), FolderName);

        protected override void SelectListSource(BrowseListSource listSource)
        {
            CallingViewModel.SelectListSourceCommand.ExecuteIfPossible(listSource);
            // The dialog closes itself after the source is passed on, so one tap both applies the
            // source and dismisses the dialog.
            NavigationService.Close(this);
        }
    }
}
