/*
 * Drives the approve-or-reject comment dialog. Prepare receives whether this is the approve view,
 * and the title and placeholder text follow that flag. Each of the three commands closes the
 * dialog with a ReturnParams result. Approve and Reject both close with Result true plus the view
 * flag and the comment. Cancel closes with Result false and nothing else.
 */
using System.Windows.Input;
using LannoDor.Core.Extensions;
using LannoDor.Core.ViewModels;

namespace LannoDor.Core.ViewModels.DailyReports.Modals
{
    public class DailyReportApproveRejectViewModel : BaseViewModel<bool, DailyReportApproveRejectViewModel.ReturnParams>
    {
        private bool _isApproveView;
        private string _comment;

        public bool IsApproveView
        {
            get => _isApproveView;
            set => SetProperty(ref _isApproveView, value);
        }

        public string Comment
        {
            get => _comment;
            set
            {
                // Re-checks RejectCommand only when the text really changed, so the reject button
                // turns on once a comment is typed and off when it is cleared.
                if (SetProperty(ref _comment, value))
                {
                    RejectCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Null and empty count as missing, but whitespace-only text passes.
        /// </summary>
        private bool IsValid => !string.IsNullOrEmpty(Comment);

        public string LabelTitle => IsApproveView ? Localize("daily_report_approve") : Localize("daily_report_reject");

        public string CommentPlaceholder => IsApproveView ? Localize("daily_report_comment_approve") : Localize("daily_report_comment_reject");

        public ICommand ApproveCommand { get; private set; }
        public ICommand RejectCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }

        public override void Prepare(bool isApproveView)
        {
            base.Prepare(isApproveView);

            IsApproveView = isApproveView;
        }

        protected override void InitCommands()
        {
            base.InitCommands();

            ApproveCommand = CommandFactory.CreateAsyncCommand(Approve);
            // Reject needs a non-empty comment, while approve and cancel have no condition.
            RejectCommand = CommandFactory.CreateAsyncCommand(Reject, () => IsValid);
            CancelCommand = CommandFactory.CreateAsyncCommand(Cancel);
        }

        private async Task Approve()
        {
            await Close(new ReturnParams { ApprovedView = IsApproveView, Result = true, Comment = Comment });
        }

        private async Task Reject()
        {
            await Close(new ReturnParams { ApprovedView = IsApproveView, Result = true, Comment = Comment });
        }

        private async Task Cancel()
        {
            // Only Result is set, so ApprovedView and Comment keep their defaults of false and
            // null.
            await Close(new ReturnParams { Result = false });
        }

        /// <summary>
        /// The value handed back to the caller when the dialog closes.
        /// </summary>
        public class ReturnParams
        {
            public bool ApprovedView { get; set; }
            public bool Result { get; set; }
            public string Comment { get; set; }
        }
    }
}
