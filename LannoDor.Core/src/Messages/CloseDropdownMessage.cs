/*
 * Messenger message with two flags, ShouldDispose and ShouldReposition, which stay false unless
 * the publisher sets them after construction.
 */
using MvvmCross.Plugin.Messenger;

namespace LannoDor.Core.Messages
{
    public class CloseDropdownMessage : MvxMessage
    {
        public bool ShouldDispose { get; set; }

        public bool ShouldReposition { get; set; }

        public CloseDropdownMessage(object sender) : base(sender)
        {
        }
    }
}
