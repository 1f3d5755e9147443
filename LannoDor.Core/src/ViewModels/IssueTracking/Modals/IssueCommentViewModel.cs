/*
 * Shows the current issue's comments and lets the user post new ones. StartAsync loads the
 * project's users, maps each existing comment to an item view model with its author's name, and
 * fills Comments. After that, changes to the issue's own comment collection reach Comments through
 * the subscription made in the constructor. PostCommentCommand sends the typed text through
 * IssueTrackingService, and it is enabled only while text is present and the role rule in
 * CanCommentOnIssue allows commenting.
 */
using MvvmCross.Commands;
using LannoDor.Core.Extensions;
using LannoDor.Core.Services;
using LannoDor.Database.Entities;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ProjectRole = LannoDor.Client.Entities.ProjectRole;

namespace LannoDor.Core.ViewModels.IssueTracking.Modals
{
    public class IssueCommentViewModel : BaseIssueTrackingViewModel
    {
        /// <summary>
        /// Users used to look up comment authors by id. It is set in StartAsync and read by every
        /// ToViewModel call.
        /// </summary>
        private IEnumerable<User> _userInProjects;
        private ObservableList<IssueCommentItemViewModel> _comments = new ObservableList<IssueCommentItemViewModel>();

        public IssueCommentViewModel()
        {
            // The add and remove handlers read IssueTrackingService.CurrentIssue when they run, so
            // they attach to whichever issue is current at that moment.
            this.Observe(
                Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                    h => IssueTrackingService.CurrentIssue.Comments.CollectionChanged += h,
                    h => IssueTrackingService.CurrentIssue.Comments.CollectionChanged -= h),
                obj => Comments_CollectionChanged(obj.EventArgs));
        }

        public override async Task StartAsync()
        {
            // The first lookup passes true as its last argument. If any comment author is missing
            // from the result, the same lookup is repeated with false.
            _userInProjects = await ProjectService.GetUsers(IssueTrackingService.CurrentProjectId, false, true, true);
            var issue = IssueTrackingService.CurrentIssue;
            if (!ValidateAllUsersAreInCache(issue))
            {
                _userInProjects = await ProjectService.GetUsers(IssueTrackingService.CurrentProjectId, false, true, false);
            }
            Comments.AddRange(issue.Comments.Select(ToViewModel));
        }

        private bool ValidateAllUsersAreInCache(IssueModel issue)
        {
            var userIds = _userInProjects.Select(u => u.UserId).ToArray();
            var commentIds = issue.Comments.Select(c => c.CreatedBy).Distinct().ToArray();
            // Returns true when every distinct comment author id is among the loaded user ids, and
            // also when the issue has no comments. For example, authors {A, B} with users {A}
            // leave B, so the result is false.
            return commentIds.Except(userIds).None();
        }

        private IssueCommentItemViewModel ToViewModel(Client.Entities.IssueTracking.IssueComment c)
        {
            // An author who is not among the loaded users, and is not the signed-in account, keeps
            // user as null. The item then gets a null name and is not marked as the account's own
            // comment.
            var user = _userInProjects.FirstOrDefault(u => c.CreatedBy == u.UserId);
            if (user == null)
            {
                var account = AccountService.Account;
                if (c.CreatedBy == account.Id)
                {
                    user = new User
                    {
                        Email = account.Email,
                        UserId = account.Id,
                        FirstName = account.FirstName,
                        LastName = account.LastName
                    };
                }                
            }
            return new IssueCommentItemViewModel(c, user?.FullName, user?.UserId == AccountService.Account.Id);
        }

        private void Comments_CollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // Events without new items, such as removals, leave Comments unchanged. A reset carries
            // none either: Comments is then refilled from the issue's whole comment collection.
            if (e.NewItems == null && e.Action != NotifyCollectionChangedAction.Reset)
                return;

            var newComments = (e.NewItems?.Cast<Client.Entities.IssueTracking.IssueComment>() ?? IssueTrackingService.CurrentIssue.Comments).Select(c => ToViewModel(c));

            // Replace and Move events carry new items but match neither branch, so Comments stays
            // unchanged for them.
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                Comments.AddRange(newComments);
            }
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                Comments.Clear();
                Comments.AddRange(newComments);
            }
        }

        public ObservableList<IssueCommentItemViewModel> Comments
        {
            get => _comments;
            set => SetProperty(ref _comments, value);
        }

        private string _comment;
        public string Comment
        {
            get => _comment;
            set
            {
                SetProperty(ref _comment, value);
                // Re-evaluates the command's enabled state, which depends on this text.
                PostCommentCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Roles ordered at or below Employee may comment only as the issue's owner or assignee.
        /// Any higher role may always comment.
        /// </summary>
        public bool CanCommentOnIssue => IssueTrackingService.CurrentIssue.Project.ProjectRole <= ProjectRole.Employee ?
                                         IssueTrackingService.CurrentIssue.IsOwner || IssueTrackingService.CurrentIssue.IsAssignee :
                                         true;

        private IMvxCommand _postCommentCommand;
        public IMvxCommand PostCommentCommand
        {
            get => _postCommentCommand ?? (_postCommentCommand = new MvxAsyncCommand(async () => 
                {
                    // The text is copied and the field cleared before the await. Clearing it also
                    // disables the command, so the same text cannot be sent twice while the call
                    // is pending.
                    var comment = Comment;
                    Comment = null;
                    using (Progress())
                    {
                        await IssueTrackingService.AddComment(comment);
                    }
                },
                () => !string.IsNullOrEmpty(Comment) && CanCommentOnIssue));
        }

    }
}
