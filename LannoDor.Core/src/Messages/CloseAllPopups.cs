/*
 * Messenger message with no payload; subscribers receive only the sender.
 */
using MvvmCross.Plugin.Messenger;

namespace LannoDor.Core.Messages
{
    public class CloseAllPopups : MvxMessage
    {
        public CloseAllPopups(object sender) : base(sender)
        {
        }
    }
}
