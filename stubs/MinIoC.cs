// Stands in for Microsoft.MinIoC: a minimal inversion-of-control container.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Microsoft.MinIoC
{
    /// <summary>
    /// Builds types through their constructor with the most parameters, resolving each parameter
    /// the same way. A later registration of a type replaces an earlier one.
    /// </summary>
    public class Container : IDisposable
    {
        private readonly Dictionary<Type, Registration> _registrations = new Dictionary<Type, Registration>();
        private readonly List<IDisposable> _builtSingletons = new List<IDisposable>();
        private readonly object _lock = new object();

        public Registration Register<TInterface, TImplementation>() where TImplementation : TInterface
        {
            return Add(typeof(TInterface), () => Build(typeof(TImplementation)));
        }

        public Registration Register<T>()
        {
            return Add(typeof(T), () => Build(typeof(T)));
        }

        public Registration Register<T>(Func<T> factory)
        {
            if (factory == null)
                throw new ArgumentNullException(nameof(factory));

            return Add(typeof(T), () => factory());
        }

        public T Resolve<T>()
        {
            return (T)Resolve(typeof(T));
        }

        /// <summary>
        /// Disposes the singletons this container built, the last built first.
        /// </summary>
        public void Dispose()
        {
            List<IDisposable> singletons;
            lock (_lock)
            {
                singletons = new List<IDisposable>(_builtSingletons);
                _builtSingletons.Clear();
            }

            singletons.Reverse();
            foreach (var singleton in singletons)
            {
                singleton.Dispose();
            }
        }

        private Registration Add(Type type, Func<object> factory)
        {
            var registration = new Registration(this, factory);
            lock (_lock)
            {
                _registrations[type] = registration;
            }
            return registration;
        }

        private object Resolve(Type type)
        {
            Registration registration;
            lock (_lock)
            {
                _registrations.TryGetValue(type, out registration);
            }

            if (registration != null)
                return registration.GetInstance();

            if (type.IsInterface || type.IsAbstract)
                throw new InvalidOperationException($"No registration for {type.FullName}: register an implementation before resolving it.");

            return Build(type);
        }

        private object Build(Type type)
        {
            var constructor = type
                .GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .OrderByDescending(c => c.GetParameters().Length)
                .FirstOrDefault();
            if (constructor == null)
                throw new InvalidOperationException($"{type.FullName} has no constructor to build it with.");

            var arguments = constructor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray();
            try
            {
                return constructor.Invoke(arguments);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                // Let the constructor's own exception through rather than the reflection wrapper.
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        private void KeepSingleton(object instance)
        {
            if (instance is IDisposable disposable)
            {
                lock (_lock)
                {
                    _builtSingletons.Add(disposable);
                }
            }
        }

        /// <summary>
        /// How one registered type is made: anew each time, or once after AsSingleton.
        /// </summary>
        public class Registration
        {
            private readonly Container _container;
            private readonly Func<object> _factory;
            private readonly object _lock = new object();
            private bool _isSingleton;
            private bool _isBuilt;
            private object _instance;

            internal Registration(Container container, Func<object> factory)
            {
                _container = container;
                _factory = factory;
            }

            public void AsSingleton()
            {
                _isSingleton = true;
            }

            internal object GetInstance()
            {
                if (!_isSingleton)
                    return _factory();

                lock (_lock)
                {
                    if (!_isBuilt)
                    {
                        _instance = _factory();
                        _isBuilt = true;
                        _container.KeepSingleton(_instance);
                    }
                    return _instance;
                }
            }
        }
    }
}
