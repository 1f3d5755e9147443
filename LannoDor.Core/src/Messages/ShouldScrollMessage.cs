/*
 * Messenger message holding a ScrollPosition set once by the constructor; the two flags compare it
 * with Top and Bottom, so any other position makes both false.
 */
using MvvmCross.Plugin.Messenger;

namespace LannoDor.Core.Messages
{
    public class ShouldScrollMessage : MvxMessage
    {
        public ScrollPosition ScrollTo { get; private set; }
        public bool ShouldScrollToTop => ScrollTo == ScrollPosition.Top;
        public bool ShouldScrollToBottom => ScrollTo == ScrollPosition.Bottom;

        public ShouldScrollMessage(object sender, ScrollPosition scrollTo) : base(sender)
        {
            ScrollTo = scrollTo;
        }
    }
}
