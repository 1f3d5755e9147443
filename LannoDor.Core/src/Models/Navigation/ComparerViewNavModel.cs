/*
 * Navigation parameters for comparing two documents, with a document and a page number for each
 * side, a side-by-side flag and a flag for pop-ups.
 */
using LannoDor.Client.Entities;

namespace Models.Navigation
{
    public class ComparerViewNavModel
    {

        public Document LeftDocument { get; set; }

        public Document RightDocument { get; set; }

        public int LeftPage { get; set; }

        public int RightPage { get; set; }

        public bool IsSideBySide { get; set; }

        public bool PreventCloseAllPopUps
        {
            get; set;
        }
    }
}
