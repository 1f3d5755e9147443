/*
 * Pairs a layer with its annotations in memory. The constructor copies every stored field of a
 * Layer together with the annotations, and ToLayer copies the same fields back. Annotations and
 * IsSmartlinkCreation are both [Ignore], so they never reach the layer table.
 */
using SQLite;

namespace LannoDor.Client.Entities
{
    /// <summary>
    /// A layer together with its annotations.
    /// </summary>
    public class LayerFull : Layer
    {
        public LayerFull()
        {
        }

        /// <summary>
        /// UserIds is copied as JSON text, so the new layer rebuilds its own Users list rather than
        /// sharing the source's list. Any field added to Layer must also be copied here and in
        /// ToLayer.
        /// </summary>
        public LayerFull(Layer layer, IEnumerable<Annotation> annotations = null)
        {
            Id = layer.Id;
            ProjectId = layer.ProjectId;
            DocumentId = layer.DocumentId;
            Page = layer.Page;
            Name = layer.Name;
            OwnerId = layer.OwnerId;
            Permission = layer.Permission;
            IsPrivateDefault = layer.IsPrivateDefault;
            IsPublicDefault = layer.IsPublicDefault;
            ConnectedWithLayerId = layer.ConnectedWithLayerId;
            ConnectedWithFolderLayerId = layer.ConnectedWithFolderLayerId;
            IsActive = layer.IsActive;
            IsDirty = layer.IsDirty;
            UserIds = layer.UserIds;
            // A null annotations argument gives an empty list; otherwise the sequence is copied
            // into a new list.
            Annotations = annotations?.ToList() ?? new List<Annotation>();
        }

        [Ignore]
        public List<Annotation> Annotations { get; set; } = new List<Annotation>();

        /// <summary>
        /// The layer is being made for a smartlink.
        /// </summary>
        [Ignore]
        public bool IsSmartlinkCreation { get; set; }

        /// <summary>
        /// The stored layer alone, without the annotations.
        /// </summary>
        public Layer ToLayer() => new Layer
        {
            Id = Id,
            ProjectId = ProjectId,
            DocumentId = DocumentId,
            Page = Page,
            Name = Name,
            OwnerId = OwnerId,
            Permission = Permission,
            IsPrivateDefault = IsPrivateDefault,
            IsPublicDefault = IsPublicDefault,
            ConnectedWithLayerId = ConnectedWithLayerId,
            ConnectedWithFolderLayerId = ConnectedWithFolderLayerId,
            IsActive = IsActive,
            IsDirty = IsDirty,
            UserIds = UserIds,
        };
    }
}
