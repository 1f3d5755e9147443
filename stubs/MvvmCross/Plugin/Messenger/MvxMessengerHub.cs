// Replaces MvvmCross for this project: the messenger. Publish delivers a message to every live
// subscription for the message's type.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross.Base;

namespace MvvmCross.Plugin.Messenger
{
    /// <summary>
    /// Keeps each subscription's token weakly under its message type and Guid, delivers a published
    /// message to the live tokens for that type, and drops dead or disposed entries as it goes.
    /// </summary>
    public class MvxMessengerHub : IMvxMessenger
    {
        private readonly Dictionary<Type, Dictionary<Guid, WeakReference<MvxSubscriptionToken>>> _subscriptions =
            new Dictionary<Type, Dictionary<Guid, WeakReference<MvxSubscriptionToken>>>();

        public MvxSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction) where TMessage : MvxMessage
        {
            return Add<TMessage>(message => deliveryAction(message));
        }

        public MvxSubscriptionToken SubscribeOnMainThread<TMessage>(Action<TMessage> deliveryAction) where TMessage : MvxMessage
        {
            return Add<TMessage>(message =>
            {
                if (Mvx.IoCProvider.TryResolve<IMvxMainThreadAsyncDispatcher>(out var dispatcher) && !dispatcher.IsOnMainThread)
                    dispatcher.ExecuteOnMainThreadAsync(() => deliveryAction(message));
                else
                    deliveryAction(message);
            });
        }

        public MvxSubscriptionToken SubscribeOnThreadPoolThread<TMessage>(Action<TMessage> deliveryAction) where TMessage : MvxMessage
        {
            return Add<TMessage>(message => Task.Run(() => deliveryAction(message)));
        }

        public void Unsubscribe<TMessage>(MvxSubscriptionToken subscriptionToken) where TMessage : MvxMessage
        {
            subscriptionToken?.Dispose();
        }

        /// <summary>
        /// Delivers to the subscriptions for the message's own type that are live when Publish
        /// starts: their token is still held and not disposed.
        /// </summary>
        public void Publish<TMessage>(TMessage message) where TMessage : MvxMessage
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));

            // The subscriptions are chosen by the message's runtime type, not by TMessage, so a
            // derived message published as its base type reaches only subscribers of the derived
            // type; MvvmCross instead goes by typeof(TMessage).
            var messageType = message.GetType();
            List<MvxSubscriptionToken> live;
            lock (_subscriptions)
            {
                if (!_subscriptions.TryGetValue(messageType, out var forType))
                    return;

                live = new List<MvxSubscriptionToken>();
                foreach (var entry in forType.ToList())
                {
                    if (entry.Value.TryGetTarget(out var token) && !token.IsDisposed)
                        live.Add(token);
                    else
                        forType.Remove(entry.Key);
                }
            }

            foreach (var token in live)
            {
                if (!token.IsDisposed)
                    token.Deliver(message);
            }
        }

        private MvxSubscriptionToken Add<TMessage>(Action<TMessage> deliver) where TMessage : MvxMessage
        {
            var id = Guid.NewGuid();
            var token = new MvxSubscriptionToken(id, message => deliver((TMessage)message), () => Remove(typeof(TMessage), id));
            lock (_subscriptions)
            {
                if (!_subscriptions.TryGetValue(typeof(TMessage), out var forType))
                    _subscriptions[typeof(TMessage)] = forType = new Dictionary<Guid, WeakReference<MvxSubscriptionToken>>();
                forType[id] = new WeakReference<MvxSubscriptionToken>(token);
            }
            return token;
        }

        private void Remove(Type messageType, Guid id)
        {
            lock (_subscriptions)
            {
                if (_subscriptions.TryGetValue(messageType, out var forType))
                    forType.Remove(id);
            }
        }
    }
}
