/*
 * Generic messenger message carrying a navigation result of type T, which the publisher assigns
 * after construction.
 */
using MvvmCross.Plugin.Messenger;

namespace LannoDor.Core.Messages
{
    public class NavigationResultMessage<T> : MvxMessage
    {
        public T NavigationResult { get; set; }

        public NavigationResultMessage(object sender) : base(sender)
        {
        }
    }
}
