/*
 * Internal messenger message with no payload, usable only within this assembly.
 */
using MvvmCross.Plugin.Messenger;

namespace LannoDor.Core.Messages
{
    internal class CloseSideViewsMessage : MvxMessage
    {
        public CloseSideViewsMessage(object sender) : base(sender)
        {
        }
    }
}
