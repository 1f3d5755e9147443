using System;

namespace Models.Navigation
{
    /// <summary>
    /// All flags default to false. AnnotationId is not nullable, so it is Guid.Empty when no
    /// annotation is involved.
    /// </summary>
    public class FullScreenPhotoNavModel
    {
        /// <summary>
        /// When a photo is being annotated on we may need an annotation Id when we navigate into the viewer
        /// </summary>
        public Guid AnnotationId { get; set; }

        /// <summary>
        /// If a photo is currently being shared then we may want to share within a Full size preview
        /// </summary>
        public bool CanAnnotatePhoto { get; set; }

        /// <summary>
        /// True if this preview should open the annotation viewer
        /// </summary>
        public bool IsInAnnotation { get; set; }

        /// <summary>
        /// If the Full screen view was initiated from the issues side of the app
        /// </summary>
        public bool IsInCurrentIssue { get; set; }

        /// <summary>
        /// If the Full screen view was initiated from the photo explorer viewer
        /// </summary>
        public bool IsInPhotoExplorer { get; set; }
    }
}
