/*
 * Messenger message with no payload; subscribers receive only the sender object.
 */
using MvvmCross.Plugin.Messenger;

namespace LannoDor.Core.Messages
{
    public class HistoryOrderByDateMessage : MvxMessage
    {
        public HistoryOrderByDateMessage(object sender) : base(sender)
        {
        }
    }
}
