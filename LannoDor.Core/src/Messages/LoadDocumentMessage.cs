/*
 * Messenger message asking for a document by id and page; the two-argument constructor chains to
 * the three-argument one with page 1, so omitting the page gives 1.
 */
using MvvmCross.Plugin.Messenger;
using System;

namespace LannoDor.Core.Messages
{
    public class LoadDocumentMessage : MvxMessage
    {
        public Guid DocumentId { get; set; }

        public int Page { get; set; }

        public LoadDocumentMessage(object sender, Guid documentId) : this(sender, documentId, 1)
        {
        }

        public LoadDocumentMessage(object sender, Guid documentId, int page) : base(sender)
        {
            DocumentId = documentId;
            Page = page;
        }
    }
}
