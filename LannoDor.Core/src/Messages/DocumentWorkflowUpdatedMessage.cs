/*
 * Messenger message pairing a document id with a HasWorkflows flag; the flag is read-only after
 * construction, while DocumentId stays settable.
 */
using MvvmCross.Plugin.Messenger;
using System;

namespace LannoDor.Core.Messages
{
    public class DocumentWorkflowUpdatedMessage : MvxMessage
    {
        public Guid DocumentId { get; set; }

        public bool HasWorkflows { get; }

        public DocumentWorkflowUpdatedMessage(object sender, Guid documentId, bool hasWorkflows) : base(sender)
        {
            DocumentId = documentId;
            HasWorkflows = hasWorkflows;
        }
    }
}
