/*
 * Messenger message carrying a document id and a HasMyAnnotations flag, both set by the
 * constructor; afterwards only DocumentId can be reassigned.
 */
using MvvmCross.Plugin.Messenger;
using System;

namespace LannoDor.Core.Messages
{
    public class AnnotatedDocumentInfoUpdatedMessage : MvxMessage
    {
        public Guid DocumentId { get; set; }

        public bool HasMyAnnotations { get; }

        public AnnotatedDocumentInfoUpdatedMessage(object sender, Guid documentId, bool hasMyAnnotations) : base(sender)
        {
            HasMyAnnotations = hasMyAnnotations;
            DocumentId = documentId;
        }
    }
}
