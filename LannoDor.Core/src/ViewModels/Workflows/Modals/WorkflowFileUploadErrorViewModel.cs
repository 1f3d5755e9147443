/*
 * Shows an upload error in a modal: the caller passes a Params object holding a title, a message
 * and details, and Prepare copies those three strings into the bindable properties.
 */
namespace LannoDor.Core.ViewModels.Workflows.Modals
{
    public class WorkflowFileUploadErrorViewModel : BaseViewModel<WorkflowFileUploadErrorViewModel.Params>
    {
        public string ErrorTitle { get => _errorTitle; set => SetProperty(ref _errorTitle, value); }
        public string ErrorMessage { get => _errorMessage; set => SetProperty(ref _errorMessage, value); }
        public string ErrorDetails { get => _errorDetails; set => SetProperty(ref _errorDetails, value); }

        /// <summary>
        /// Bindings read these literal texts until Prepare runs and assigns all three from Params.
        /// </summary>
        private string _errorTitle = "Title";
        private string _errorMessage = "Message";
        private string _errorDetails = "Details";

        public override void Prepare(WorkflowFileUploadErrorViewModel.Params parameter)
        {
            base.Prepare();

            ErrorTitle = parameter.ErrorTitle;
            ErrorMessage = parameter.ErrorMessage;
            ErrorDetails = parameter.ErrorDetails;
        }

        public class Params
        {
            public string ErrorTitle { get; set; }
            public string ErrorMessage { get; set; }
            public string ErrorDetails { get; set; }
        }
    }
}
