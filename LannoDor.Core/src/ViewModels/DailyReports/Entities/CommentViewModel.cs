/*
 * Wraps one daily-report comment for display. The badge and text are copied from the source
 * comment into change-notifying properties when the object is built. The date, author and
 * authorship values are read from the source again on every get. The approved and rejected flags
 * come from the current badge, and each label string is looked up through the language binder.
 */
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using LannoDor.Client.Entities.DailyReport;
using LannoDor.Client.Entities.Shared;

namespace LannoDor.Core.ViewModels.DailyReports.Entities
{
    public class CommentViewModel : MvxNotifyPropertyChanged
    {
        private string _text;
        private ProjectCommentBadge _badge;

        private readonly Comment _source;

        private readonly Guid _currentUserId;

        /// <summary>
        /// The edit time wins over the creation time; a time never set is the default value.
        /// </summary>
        public DateTimeOffset? Date => _source.DateModified != default ? _source.DateModified : _source.DateCreated;

        public string Text
        {
            get => _text;
            set => SetProperty(ref _text, value);
        }

        public ProjectCommentBadge Badge
        {
            get => _badge;
            set => SetProperty(ref _badge, value);
        }

        public User Author => _source.ProjectUserAuthor.User;

        /// <summary>
        /// Compares the comment author's user id with the id given to the constructor.
        /// </summary>
        public bool IsAuthor => _source.ProjectUserAuthor.UserId == _currentUserId;

        public bool IsApproved => Badge == ProjectCommentBadge.Approved;

        public bool IsRejected => Badge == ProjectCommentBadge.Rejected;

        public bool IsApprovedOrRejected => IsApproved || IsRejected;

        public string ApprovedText => Localize("daily_reports_comment_approved");

        public string RejectedText => Localize("daily_reports_comment_rejected");

        /// <summary>
        /// The localized template gets one argument: the "me" text for the current user's own
        /// comments, otherwise the author's full name.
        /// </summary>
        public string CommentedBy => string.Format(Localize("daily_report_comment_by"), IsAuthor ? Localize("comments_me") : Author.FullName);

        public CommentViewModel(Comment source, Guid currentUserId)
        {
            // A null comment fails here, before any getter could dereference it.
            _source = source ?? throw new ArgumentNullException();
            _currentUserId = currentUserId;

            // These are set once from the source, and later changes to Badge or Text only update
            // this view model's fields.
            Badge = source.Badge;
            Text = source.Content;
        }

        public string Localize(string key)
        {
            // The language binder is resolved from the IoC container on every call rather than
            // cached.
            return Mvx.IoCProvider.Resolve<IMvxLanguageBinder>().GetText(key);
        }
    }
}
