/*
 * Messenger message pairing a document id with a read-only HasTakeoffs flag, which the constructor
 * fills from its hasTaskOffs argument; DocumentId stays settable.
 */
using MvvmCross.Plugin.Messenger;
using System;

namespace LannoDor.Core.Messages
{
    public class DocumentTakeoffSnapshotUpdatedMessage : MvxMessage
    {
        public Guid DocumentId { get; set; }

        public bool HasTakeoffs { get; }

        public DocumentTakeoffSnapshotUpdatedMessage(object sender, Guid documentId, bool hasTaskOffs) : base(sender)
        {
            HasTakeoffs = hasTaskOffs;
            DocumentId = documentId;
        }
    }
}
