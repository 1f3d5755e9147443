/*
 * Messenger message carrying the untyped view object that received a long press, settable after
 * construction.
 */
using MvvmCross.Plugin.Messenger;

namespace LannoDor.Core.Messages.Workflow
{
    public class LongPressMessage : MvxMessage
    {
        public object OriginatingView { get; set; }

        public LongPressMessage(object sender, object originatingView) : base(sender)
        {
            OriginatingView = originatingView;
        }
    }
}
