/*
 * Navigation parameters for editing a hyperlink annotation, found by AnnotationId, with an
 * optional folder id and two flags.
 */
using System;

namespace Models.Navigation
{
    public class EditHyperlinkNavModel
    {
        public bool EntryPoint { get; set; }

        public Guid AnnotationId { get; set; }

        public Guid? FolderId { get; set; }

        public bool ClearUrl { get; set; }
    }
}
