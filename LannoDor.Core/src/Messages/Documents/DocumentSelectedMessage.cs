/*
 * Messenger message carrying a selected document item view model, which stays null until the
 * publisher assigns it.
 */
using MvvmCross.Plugin.Messenger;
using LannoDor.Core.ViewModels.Browse;

namespace LannoDor.Core.Messages.Documents
{
    public class DocumentSelectedMessage : MvxMessage
    {
        public DocumentItemViewModel SelectedDocument { get; set; }

        public DocumentSelectedMessage(object sender) : base(sender) { }
    }
}
