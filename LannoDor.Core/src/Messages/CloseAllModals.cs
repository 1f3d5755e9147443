/*
 * Messenger message with no payload; subscribers receive only the sender.
 */
using MvvmCross.Plugin.Messenger;

namespace LannoDor.Core.Messages
{
    public class CloseAllModals : MvxMessage
    {
        public CloseAllModals(object sender) : base(sender)
        {
        }
    }
}
