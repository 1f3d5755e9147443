/*
 * Shows a document share URL and lets the user copy it to the clipboard. After a copy, IsCopied
 * switches the button caption from the "copy" text to the copied text. In the shown code, only
 * Copy changes IsCopied, and it only sets it to true.
 */
using System.Windows.Input;

namespace LannoDor.Core.ViewModels.Documents.Modals
{
    public class RestrictedAccessViewModel : BaseViewModel<RestrictedAccessViewModel.Params>
    {
        public class Params
        {
            public string DocumentShareUrl { get; set; }
        }

        private string _documentShareUrl;
        public string DocumentShareUrl
        {
            get => _documentShareUrl;
            set => SetProperty(ref _documentShareUrl, value);
        }

        private bool _isCopied;
        public bool IsCopied
        {
            get => _isCopied;
            private set
            {
                if (SetProperty(ref _isCopied, value))
                {
                    RaisePropertyChanged(() => CopyText);
                }
            }
        }

        /// <summary>
        /// Re-evaluated on every read and re-announced from the IsCopied setter, so the caption
        /// follows the flag.
        /// </summary>
        public string CopyText => Localize(IsCopied ? "restricted_access_copied" : "copy");

        public ICommand CopyCommand { get; private set; }

        public override void Prepare(Params args)
        {
            base.Prepare();

            DocumentShareUrl = args.DocumentShareUrl;
        }

        protected override void InitCommands()
        {
            base.InitCommands();

            // Reads the field when the command runs, so the URL copied is the latest one set, not
            // the one present when the command was created.
            CopyCommand = CommandFactory.CreateCommand(() => Copy(_documentShareUrl));
        }

        private void Copy(string text)
        {
            DeviceInfo.CopyToClipboard(text);
            IsCopied = true;
        }
    }
}
