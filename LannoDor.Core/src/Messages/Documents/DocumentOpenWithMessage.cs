/*
 * Messenger message carrying a Document and an untyped Origin object, both null until the
 * publisher assigns them after construction.
 */
using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities;

namespace LannoDor.Core.Messages.Documents
{
    public class DocumentOpenWithMessage : MvxMessage
    {
        public object Origin { get; set; }

        public Document Document { get; set; }

        public DocumentOpenWithMessage(object sender) : base(sender)
        {
        }
    }
}
