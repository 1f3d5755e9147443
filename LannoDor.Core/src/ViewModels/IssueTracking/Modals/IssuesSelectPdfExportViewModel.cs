/*
 * Forwards the custom and detailed PDF export choices to the calling IssuesViewModel's matching
 * commands.
 */
using System.Windows.Input;
using LannoDor.Core.Extensions;

namespace LannoDor.Core.ViewModels.IssueTracking.Modals
{
    public class IssuesSelectPdfExportViewModel : BaseViewModel, IHasCallingViewModel<IssuesViewModel>
    {
        public IssuesViewModel CallingViewModel { get; set; }

        public ICommand ExportCustomPdfCommand { get; private set; }
        public ICommand ExportDetailedPdfCommand { get; private set; }

        protected override void InitCommands()
        {
            base.InitCommands();
            // CallingViewModel is dereferenced without a null check, so it must be set before
            // either command runs. This dialog is passed as the command parameter.
            ExportCustomPdfCommand = CommandFactory.CreateCommand(() => CallingViewModel.ExportCustomPdfCommand.Execute(this));
            ExportDetailedPdfCommand = CommandFactory.CreateCommand(() => CallingViewModel.ExportDetailedPdfCommand.Execute(this));
        }
    }
}
