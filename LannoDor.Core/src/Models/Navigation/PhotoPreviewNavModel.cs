/*
 * Navigation parameters for a photo preview: the current photo, a list of photos, and whether
 * annotating is allowed.
 */
using LannoDor.Core.Interfaces;

namespace Models.Navigation
{
    public class PhotoPreviewNavModel
    {
        public bool CanAnnotatePhoto { get; set; }

        public IPhotoViewModel CurrentPhoto { get; set; }

        public LannoDor.Core.Extensions.ObservableList<IPhotoViewModel> Photos { get; set; }

    }
}
