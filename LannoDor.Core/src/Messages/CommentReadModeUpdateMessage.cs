/*
 * Messenger message with no payload; subscribers receive only the sender object.
 */
using MvvmCross.Plugin.Messenger;

namespace LannoDor.Core.Messages
{
    public class CommentReadModeUpdateMessage : MvxMessage
    {
        public CommentReadModeUpdateMessage(object sender) : base(sender)
        {
        }
    }
}
