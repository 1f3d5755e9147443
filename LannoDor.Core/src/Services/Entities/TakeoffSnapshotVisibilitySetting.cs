/*
 * Records whether one takeoff snapshot is shown in one document, keyed by document id and snapshot
 * id. The constructor is the only way to set all three values.
 */
namespace LannoDor.Core.Services.Entities
{
    using System;

    public class TakeoffSnapshotVisibilitySetting
    {
        public Guid DocumentId { get; set; }

        public Guid TakeoffSnapshotId { get; set; }

        public bool IsVisible { get; set; }
        
        public TakeoffSnapshotVisibilitySetting(Guid documentId, Guid takeoffSnapshotId, bool isVisible)
        {
            DocumentId = documentId;
            TakeoffSnapshotId = takeoffSnapshotId;
            IsVisible = isVisible;
        }
    }
}
