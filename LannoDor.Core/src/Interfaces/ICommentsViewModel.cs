/*
 * Declares what a comments view binds to: the comment list, the draft text with its placeholder,
 * two permission flags and the add command.
 */
using System.Windows.Input;
using LannoDor.Core.Extensions;
using LannoDor.Core.ViewModels.DailyReports.Entities;

namespace LannoDor.Core.Interfaces;

public interface ICommentsViewModel
{
    ObservableList<CommentViewModel> Comments { get; set; }
    string CommentText { get; set; }
    string PlaceholderText { get; }
    bool CanEditGeneralComments { get; }
    bool CanAddComment { get; }
     ICommand AddCommentCommand { get; set; }
}
