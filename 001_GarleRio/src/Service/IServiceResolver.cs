/*
 * Declares a disposable container that registers factories, optionally as singletons, resolves
 * instances by type, and creates child resolvers.
 */
using System;

namespace GarleRio.Service
{
    public interface IServiceResolver : IDisposable
    {
        void RegisterType<I>(Func<I> func, bool singleton) where I : class;
        T Resolve<T>() where T : class;
        IServiceResolver CreateChild();
    }
}
