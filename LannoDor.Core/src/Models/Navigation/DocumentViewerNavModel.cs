using System;

namespace Models.Navigation
{
    /// <summary>
    /// Page and scroll values are nullable so "not given" is distinct from page 0 or offset 0.
    /// SearchContext is null when no search should be shown.
    /// </summary>
    public class DocumentViewerNavModel
    {
        /// <summary>
        /// The document Id to display
        /// </summary>
        public Guid DocumentId { get; set; }

        /// <summary>
        /// The search string to show <see cref="ViewModels.SearchBoxViewModel"/>
        /// with results instantly when the PDF renders in the viewer.
        /// Blank string will not show the recently viewed when the PDF loads (if there is no context)
        /// </summary>
        public string SearchContext { get; set; }

        /// <summary>
        /// The PDF page number to preview
        /// </summary>
        public int? PageNumber { get; set; }

        /// <summary>
        /// For internal links with hyperlinks, this is where to horizontaly scroll to when the document is opened
        /// </summary>
        public int? ScrollToX { get; set; }

        /// <summary>
        /// For internal link with hyperlinks, this is where to verticaly scroll to when the document is opened
        /// </summary>
        public int? ScrollToY { get; set; }
    }
}
