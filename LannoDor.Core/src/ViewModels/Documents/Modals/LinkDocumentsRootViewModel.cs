/*
 * Acts as the root of the link-documents modal and closes it with a result. When a
 * CloseLinkDocumentsModalMessage arrives on the main thread, it closes the modal and returns the
 * documents that the message carries as the result. The rest of the behaviour comes from
 * LinkDocumentsBaseViewModel.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MvvmCross.Plugin.Messenger;
using LannoDor.Core.Extensions;
using LannoDor.Core.Interfaces;
using LannoDor.Core.Messages.Documents;
using LannoDor.Core.Services;
using LannoDor.Core.ViewModels.Browse;

namespace LannoDor.Core.ViewModels.Documents.Modals
{
    public class LinkDocumentsRootViewModel : LinkDocumentsBaseViewModel
    {
        public LinkDocumentsRootViewModel(IFolderService folderService,
                                          ProjectService projectService,
                                          SearchService searchService)
            : base(folderService, projectService, searchService)
        {
            // The subscription token is added to Subscriptions so it is disposed together with
            // them; the close runs without being awaited by the messenger callback.
            _messenger.SubscribeOnMainThread<CloseLinkDocumentsModalMessage>(message => HandleCloseWithResult(message.DocumentsToLink).FireAndForget()).DisposeWith(Subscriptions);
        }
        
        #region Private methods
        private async Task HandleCloseWithResult(IList<DocumentItemViewModel> selectedDocumentsToLink)
        {
            await CloseModal(selectedDocumentsToLink);
        }
        #endregion
    }
}
