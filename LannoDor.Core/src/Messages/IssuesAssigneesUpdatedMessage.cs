/*
 * Messenger message with no payload; subscribers receive only the sender that published it.
 */
using MvvmCross.Plugin.Messenger;

namespace LannoDor.Core.Messages
{
    public class IssuesAssigneesUpdatedMessage : MvxMessage
    {
        public IssuesAssigneesUpdatedMessage(object sender) : base(sender)
        {
        }
    }
}
