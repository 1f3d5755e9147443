/*
 * Messenger message whose sender must be an MvxViewModel; the constructor stores that same sender
 * in ViewModel alongside the untyped origin object.
 */
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;

namespace LannoDor.Core.Messages
{
    public class OpenMenuMessage : MvxMessage
    {
        public object Origin { get; set; }

        public MvxViewModel ViewModel { get; set; }

        public OpenMenuMessage(MvxViewModel sender, object origin) : base(sender)
        {
            Origin = origin;
            ViewModel = sender;
        }
    }
}
