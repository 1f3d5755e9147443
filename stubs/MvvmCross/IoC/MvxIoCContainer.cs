// Replaces MvvmCross for this project: an IoC container with constructor injection, singletons
// (given, or built once on first resolve) and types built anew on every resolve.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using MvvmCross.Exceptions;

namespace MvvmCross.IoC
{
    /// <summary>
    /// Unlike the MvvmCross container, this one offers no child containers and no property
    /// injection; only constructor parameters are filled.
    /// </summary>
    public class MvxIoCContainer : IMvxIoCProvider
    {
        private interface IResolver
        {
            object Resolve();
        }

        private sealed class InstanceResolver : IResolver
        {
            private readonly object _instance;
            public InstanceResolver(object instance) => _instance = instance;
            public object Resolve() => _instance;
        }

        private sealed class TransientResolver : IResolver
        {
            private readonly Func<object> _constructor;
            public TransientResolver(Func<object> constructor) => _constructor = constructor;
            public object Resolve() => _constructor();
        }

        /// <summary>
        /// Builds its instance once, on the first resolve; later resolves return that instance.
        /// A resolve that comes back to the same singleton while it is being built is a cycle.
        /// </summary>
        private sealed class LazySingletonResolver : IResolver
        {
            private readonly Type _type;
            private readonly Func<object> _constructor;
            private readonly object _lock = new object();
            private object _instance;
            private bool _built;
            private int _buildingThread = -1;

            public LazySingletonResolver(Type type, Func<object> constructor)
            {
                _type = type;
                _constructor = constructor;
            }

            public object Resolve()
            {
                if (Volatile.Read(ref _built))
                    return _instance;

                lock (_lock)
                {
                    if (_built)
                        return _instance;
                    if (_buildingThread == Environment.CurrentManagedThreadId)
                        throw new MvxIoCResolveException($"Circular dependency while building the singleton {_type.FullName}");

                    _buildingThread = Environment.CurrentManagedThreadId;
                    try
                    {
                        _instance = _constructor();
                        Volatile.Write(ref _built, true);
                        return _instance;
                    }
                    finally
                    {
                        _buildingThread = -1;
                    }
                }
            }
        }

        private readonly Dictionary<Type, IResolver> _resolvers = new Dictionary<Type, IResolver>();
        private readonly object _lock = new object();

        private bool TryGetResolver(Type type, out IResolver resolver)
        {
            lock (_lock)
            {
                return _resolvers.TryGetValue(type, out resolver);
            }
        }

        private void Register(Type type, IResolver resolver)
        {
            lock (_lock)
            {
                _resolvers[type] = resolver;
            }
        }

        public bool CanResolve<T>() where T : class => CanResolve(typeof(T));

        public bool CanResolve(Type type)
        {
            lock (_lock)
            {
                return _resolvers.ContainsKey(type);
            }
        }

        public T Resolve<T>() where T : class => (T)Resolve(typeof(T));

        public object Resolve(Type type)
        {
            if (!TryGetResolver(type, out var resolver))
                throw new MvxIoCResolveException($"Failed to resolve type {type.FullName}: nothing is registered for it");
            return resolver.Resolve();
        }

        public bool TryResolve<T>(out T resolved) where T : class
        {
            var found = TryResolve(typeof(T), out var value);
            resolved = value as T;
            return found;
        }

        public bool TryResolve(Type type, out object resolved)
        {
            if (!TryGetResolver(type, out var resolver))
            {
                resolved = null;
                return false;
            }
            resolved = resolver.Resolve();
            return true;
        }

        public T GetSingleton<T>() where T : class => Resolve<T>();

        public T IoCConstruct<T>() where T : class => (T)IoCConstruct(typeof(T));

        /// <summary>
        /// Builds the type through the public constructor with the most parameters that can all be
        /// filled: each parameter from the container, or its default value when it is optional.
        /// </summary>
        public object IoCConstruct(Type type)
        {
            var constructors = type.GetConstructors(BindingFlags.Public | BindingFlags.Instance)
                .OrderByDescending(c => c.GetParameters().Length);

            foreach (var constructor in constructors)
            {
                var parameters = constructor.GetParameters();
                if (!parameters.All(p => CanResolve(p.ParameterType) || p.HasDefaultValue))
                    continue;

                var arguments = parameters
                    .Select(p => TryResolve(p.ParameterType, out var value) ? value : p.DefaultValue)
                    .ToArray();
                try
                {
                    return constructor.Invoke(arguments);
                }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    throw;
                }
            }

            throw new MvxIoCResolveException($"Failed to construct {type.FullName}: no public constructor has parameters that can all be resolved");
        }

        public void RegisterSingleton<TInterface>(TInterface instance) where TInterface : class
            => RegisterSingleton(typeof(TInterface), instance);

        public void RegisterSingleton<TInterface>(Func<TInterface> constructor) where TInterface : class
            => Register(typeof(TInterface), new LazySingletonResolver(typeof(TInterface), () => constructor()));

        public void RegisterSingleton(Type type, object instance)
            => Register(type, new InstanceResolver(instance));

        public void LazyConstructAndRegisterSingleton<TInterface, TType>() where TInterface : class where TType : class, TInterface
            => Register(typeof(TInterface), new LazySingletonResolver(typeof(TInterface), () => IoCConstruct(typeof(TType))));

        public void LazyConstructAndRegisterSingleton<TInterface>(Func<TInterface> constructor) where TInterface : class
            => RegisterSingleton(constructor);

        public void RegisterType<TInterface, TType>() where TInterface : class where TType : class, TInterface
            => RegisterType(typeof(TInterface), typeof(TType));

        public void RegisterType<TInterface>(Func<TInterface> constructor) where TInterface : class
            => Register(typeof(TInterface), new TransientResolver(() => constructor()));

        public void RegisterType(Type interfaceType, Type implementationType)
            => Register(interfaceType, new TransientResolver(() => IoCConstruct(implementationType)));
    }
}
