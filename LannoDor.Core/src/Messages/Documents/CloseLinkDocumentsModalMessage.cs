/*
 * Messenger message whose DocumentsToLink list is null until the publisher assigns it, so
 * subscribers may receive a message without a list.
 */
using MvvmCross.Plugin.Messenger;
using LannoDor.Core.ViewModels.Browse;
using System.Collections.Generic;

namespace LannoDor.Core.Messages.Documents
{
    public class CloseLinkDocumentsModalMessage : MvxMessage
    {
        public IList<DocumentItemViewModel> DocumentsToLink { get; set; }

        public CloseLinkDocumentsModalMessage(object sender) : base(sender)
        {
        }
    }
}
