// Replaces MvvmCross for this project: event subscriptions that do not keep the subscriber alive.
using System;
using System.ComponentModel;
using System.Reflection;

namespace MvvmCross.WeakSubscription
{
    /// <summary>
    /// Holds the handler's target weakly: the source's event keeps only this subscription alive,
    /// not the subscriber. Once the subscriber is collected, or the subscription disposed, it
    /// removes itself from the source's event.
    /// </summary>
    public abstract class MvxWeakEventSubscriptionBase<TSource, TEventArgs> : IDisposable
        where TSource : class
    {
        private readonly WeakReference<TSource> _source;
        private readonly WeakReference _target;
        private readonly MethodInfo _method;
        private readonly Delegate _staticHandler;
        private readonly EventInfo _event;
        private readonly Delegate _ourHandler;
        private bool _subscribed;

        protected MvxWeakEventSubscriptionBase(TSource source, string eventName, Delegate targetHandler, Type handlerType)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            if (targetHandler == null)
                throw new ArgumentNullException(nameof(targetHandler));

            _event = FindEvent(typeof(TSource), eventName)
                ?? throw new ArgumentException($"{typeof(TSource).Name} has no event {eventName}", nameof(eventName));
            _source = new WeakReference<TSource>(source);
            if (targetHandler.Target == null)
                _staticHandler = targetHandler;
            else
                _target = new WeakReference(targetHandler.Target);
            _method = targetHandler.Method;

            _ourHandler = Delegate.CreateDelegate(handlerType, this, typeof(MvxWeakEventSubscriptionBase<TSource, TEventArgs>)
                .GetMethod(nameof(OnSourceEvent), BindingFlags.Instance | BindingFlags.NonPublic)!);
            _event.AddEventHandler(source, _ourHandler);
            _subscribed = true;
        }

        /// <summary>
        /// The event is looked up on the type, and on the interfaces it inherits (an interface's
        /// events are not found on the interface type that extends it).
        /// </summary>
        private static EventInfo FindEvent(Type type, string eventName)
        {
            var found = type.GetEvent(eventName);
            if (found != null)
                return found;
            foreach (var inherited in type.GetInterfaces())
            {
                found = inherited.GetEvent(eventName);
                if (found != null)
                    return found;
            }
            return null;
        }

        protected virtual bool ShouldDeliver(TEventArgs args)
        {
            return true;
        }

        protected void OnSourceEvent(object sender, TEventArgs args)
        {
            if (!ShouldDeliver(args))
                return;

            // A handler with no target is kept and called directly here. The MvvmCross class holds
            // the null target weakly instead, so that subscription removes itself at its first
            // event without calling the handler.
            if (_staticHandler != null)
            {
                _staticHandler.DynamicInvoke(sender, args);
                return;
            }

            var target = _target.Target;
            if (target == null)
            {
                Dispose();
                return;
            }

            // MvvmCross lets the TargetInvocationException from MethodInfo.Invoke escape; here the
            // handler's own exception is rethrown with its original stack trace.
            try
            {
                _method.Invoke(target, new object[] { sender, args });
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        public void Dispose()
        {
            if (!_subscribed)
                return;
            _subscribed = false;
            if (_source.TryGetTarget(out var source))
                _event.RemoveEventHandler(source, _ourHandler);
        }
    }

    public class MvxWeakEventSubscription<TSource, TEventArgs> : MvxWeakEventSubscriptionBase<TSource, TEventArgs>
        where TSource : class
    {
        public MvxWeakEventSubscription(TSource source, string eventName, EventHandler<TEventArgs> targetHandler)
            : base(source, eventName, targetHandler, typeof(EventHandler<TEventArgs>))
        {
        }
    }

    /// <summary>
    /// Calls the handler only for PropertyChanged of the named property (or of all properties).
    /// </summary>
    public class MvxNamedNotifyPropertyChangedEventSubscription<T> : MvxWeakEventSubscriptionBase<INotifyPropertyChanged, PropertyChangedEventArgs>
    {
        private readonly string _propertyName;

        public MvxNamedNotifyPropertyChangedEventSubscription(INotifyPropertyChanged source, string propertyName, EventHandler<PropertyChangedEventArgs> targetHandler)
            : base(source, nameof(INotifyPropertyChanged.PropertyChanged), targetHandler, typeof(PropertyChangedEventHandler))
        {
            _propertyName = propertyName;
        }

        protected override bool ShouldDeliver(PropertyChangedEventArgs args)
        {
            return string.IsNullOrEmpty(args.PropertyName) || args.PropertyName == _propertyName;
        }
    }

    public static class MvxWeakSubscriptionExtensions
    {
        public static MvxWeakEventSubscription<TSource, TEventArgs> WeakSubscribe<TSource, TEventArgs>(this TSource source, string eventName, EventHandler<TEventArgs> eventHandler)
            where TSource : class
        {
            return new MvxWeakEventSubscription<TSource, TEventArgs>(source, eventName, eventHandler);
        }

        public static MvxNamedNotifyPropertyChangedEventSubscription<T> WeakSubscribe<T>(this INotifyPropertyChanged source, string property, EventHandler<PropertyChangedEventArgs> eventHandler)
        {
            return new MvxNamedNotifyPropertyChangedEventSubscription<T>(source, property, eventHandler);
        }
    }
}
