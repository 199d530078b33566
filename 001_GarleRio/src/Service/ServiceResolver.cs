/*
 * Hierarchical service locator. Types are registered as factories, and Resolve looks first at
 * cached singleton instances, then at a local factory, and last at the parent resolver.
 * CreateChild makes a resolver whose lookups fall back to this one, so a child can add
 * registrations without touching its parent. Dispose clears only this resolver's cache and
 * registrations, disposing each cached instance that implements IDisposable.
 */
namespace GarleRio.Service
{
    using System;
    using System.Collections.Generic;

    public class ServiceResolver : IServiceResolver, IDisposable
    {
        private readonly IServiceResolver _parent;

        public ServiceResolver() : this(null)
        {
        }

        private Dictionary<Type, object> _instances = new Dictionary<Type, object>();
        private Dictionary<Type, Tuple<Func<object>, bool>> _types = new Dictionary<Type, Tuple<Func<object>, bool>>();

        public ServiceResolver(ServiceResolver parent)
        {
            _parent = parent;
        }

        public void Dispose()
        {
            foreach (var instance in _instances.Values)
            {
                if (instance is IDisposable disposable)
                {
                    disposable.Dispose();
                }
            }
            _instances.Clear();
            _types.Clear();
        }

        public void RegisterType<I>(Func<I> func, bool singleton) where I : class
        {
            _types[typeof(I)] = Tuple.Create<Func<object>, bool>(func, singleton);
        }

        public I Resolve<I>() where I : class
        {
            I instance = null;

            if (!_instances.TryGetValue(typeof(I), out var value) // is instance cached?
                && _types.TryGetValue(typeof(I), out var factory)) // is there a factory to create one?
            {
                value = factory.Item1();
                if (factory.Item2)
                {
                    _instances[typeof(I)] = value;
                }
            }

            instance = value as I;
            if (instance == null && _parent != null) // can resolve from my parent?
            {
                instance = _parent.Resolve<I>();
            }
            return instance;
        }

        public IServiceResolver CreateChild()
        {
            return new ServiceResolver(this);
        }
    }
}
