/*
 * Presents a titled list of comment view models as a grouping keyed by the title, so grouped lists
 * can show a header and enumerate the comments under it.
 */
using System.Collections;
using LannoDor.Core.Extensions;
using LannoDor.Core.ViewModels.Shared;

namespace LannoDor.Core.ViewModels.IssueTracking
{
    public class GroupedCommentViewModel : IGrouping<string, CommentItemViewModel>
    {
        public GroupedCommentViewModel(string title, List<CommentItemViewModel> comments)
        {
            Title = title;
            // Comments are held in an observable list for views to bind to.
            Comments = new ObservableList<CommentItemViewModel>(comments);
        }

        public string Title { get; set; }

        public ObservableList<CommentItemViewModel> Comments { get; set; }

        public IEnumerator<CommentItemViewModel> GetEnumerator()
        {
            return Comments.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }


        /// <summary>
        /// Key always reads the current Title, so changing the title changes the key.
        /// </summary>
        public string Key => Title;
    }
}
