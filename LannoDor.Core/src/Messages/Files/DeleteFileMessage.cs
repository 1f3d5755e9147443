/*
 * Messenger message carrying the file view model to delete, set by the constructor and read-only
 * afterwards.
 */
using LannoDor.Core.Interfaces;
using MvvmCross.Plugin.Messenger;

namespace LannoDor.Core.Messages.Files
{
    public class DeleteFileMessage : MvxMessage
    {
        public IFileViewModel File { get; }

        public DeleteFileMessage(object sender, IFileViewModel file) : base(sender)
        {
            File = file;
        }
    }
}
