/*
 * Records whether one layer is shown in one document, keyed by the pair of document id and layer
 * id.
 */
namespace LannoDor.Core.Services.Entities
{
    using System;

    public class LayerVisibilitySetting
    {
        public Guid DocumentId { get; set; }
        
        public Guid LayerId { get; set; }
        
        public bool IsVisible { get; set; }
        
        /// <summary>
        /// With this constructor declared, the class has no parameterless one, so all three values
        /// must be given.
        /// </summary>
        public LayerVisibilitySetting(Guid documentId, Guid layerId, bool isVisible)
        {
            DocumentId = documentId;
            LayerId = layerId;
            IsVisible = isVisible;
        }
    }
}
