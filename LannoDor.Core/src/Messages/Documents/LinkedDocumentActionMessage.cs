/*
 * Messenger message pairing a linked document view model with a LinkedDocumentAction; both are
 * assigned after construction, and an unset action holds the enum's zero value.
 */
using MvvmCross.Plugin.Messenger;
using LannoDor.Core.Enums.Documents;
using LannoDor.Core.Interfaces;

namespace LannoDor.Core.Messages.Documents
{
    public class LinkedDocumentActionMessage : MvxMessage
    {
        public IDocumentViewModel LinkedDocument { get; set; }

        public LinkedDocumentAction Action { get; set; }

        public LinkedDocumentActionMessage(object sender) : base(sender) { }
    }
}
