/*
 * Messenger message carrying a Document that is null until the publisher assigns it after
 * construction.
 */
using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities;

namespace LannoDor.Core.Messages.Documents
{
    public class DocumentDownloadMessage : MvxMessage
    {
        public Document Document { get; set; }

        public DocumentDownloadMessage(object sender) : base(sender)
        {
        }
    }
}
