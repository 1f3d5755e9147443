/*
 * Messenger message carrying an IsConnected flag, set once by the constructor and read-only
 * afterwards.
 */
using MvvmCross.Plugin.Messenger;

namespace LannoDor.Core.Messages
{
    public class ConnectivityChangedMessage : MvxMessage
    {
        public bool IsConnected { get; }

        public ConnectivityChangedMessage(object sender, bool isConnected) : base(sender)
        {
            IsConnected = isConnected;
        }
    }
}
