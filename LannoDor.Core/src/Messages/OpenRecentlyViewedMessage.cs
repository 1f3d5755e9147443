/*
 * Internal messenger message with no payload, usable only from code within this assembly.
 */
using MvvmCross.Plugin.Messenger;

namespace LannoDor.Core.Messages
{
    internal class OpenRecentlyViewedMessage : MvxMessage
    {
        public OpenRecentlyViewedMessage(object sender) : base(sender)
        {
        }
    }
}
