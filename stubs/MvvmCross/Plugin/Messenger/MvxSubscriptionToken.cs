// Replaces MvvmCross for this project: the handle of one subscription.
using System;

namespace MvvmCross.Plugin.Messenger
{
    /// <summary>
    /// The token keeps its subscription's delivery action alive; the messenger holds the token only
    /// weakly. So a subscription lives while its token is held, and disposing the token ends it at
    /// once.
    /// </summary>
    public sealed class MvxSubscriptionToken : IDisposable
    {
        private Action _disposeMe;

        internal MvxSubscriptionToken(Guid id, Action<object> deliver, Action disposeMe)
        {
            Id = id;
            Deliver = deliver;
            _disposeMe = disposeMe;
        }

        public Guid Id { get; private set; }

        internal Action<object> Deliver { get; private set; }

        internal bool IsDisposed => _disposeMe == null;

        public void Dispose()
        {
            var disposeMe = System.Threading.Interlocked.Exchange(ref _disposeMe, null);
            disposeMe?.Invoke();
        }
    }
}
