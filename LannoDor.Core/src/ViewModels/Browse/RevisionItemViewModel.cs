/*
 * Row model for one revision of a document in a revision list. It exposes revision and version
 * names, uploaded-by text and whether the revision is current. Its Download and OpenWith commands
 * publish messenger messages that carry the Document for other components to handle.
 */
using Extensions;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using LannoDor.Client.Entities;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Helpers;
using LannoDor.Core.Messages.Documents;
using System.Windows.Input;

namespace LannoDor.Core.ViewModels.Browse
{
    public class RevisionItemViewModel : ItemViewModel
    {
        private readonly IMvxMessenger _messenger = Mvx.IoCProvider?.Resolve<IMvxMessenger>();

        public Document Document { get; set; }

        public string UploadedDateAndBy { get; set; }

        public string RevisionName => DocumentHelper.GetDisplayableRevisionName(Document.RevisionName, false);
        public string VersionName => Document.VersionName;

        public bool IsCurrentRevision => Document.IsCurrentRevision;
        /// <summary>
        /// Shows the localized word for current only on the current revision, and an empty string
        /// otherwise.
        /// </summary>
        public string IsCurrentFormatted => Document.IsCurrentRevision ? TextProvider.GetText("current") : string.Empty;

        public ICommand DownloadCommand { get; private set; }
        public ICommand OpenWithCommand { get; private set; }

        protected override void InitCommands()
        {
            base.InitCommands();

            DownloadCommand = CommandFactory.CreateCommand<object>(FileRevisionDownload);
            OpenWithCommand = CommandFactory.CreateCommand<object>(FileRevisionOpenWith);
        }

        private void FileRevisionDownload(object origin)
        {
            _messenger.Publish(new DocumentDownloadMessage(this)
            {
                Document = Document
            });
        }

        private void FileRevisionOpenWith(object origin)
        {
            // Unlike the download message, this one also carries the command parameter as Origin.
            _messenger.Publish(new DocumentOpenWithMessage(this)
            {
                Origin = origin,
                Document = Document
            });
        }
    }
}
