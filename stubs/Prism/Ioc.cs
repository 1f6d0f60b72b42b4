// Stand-in for Prism.Ioc (Prism.Core), which NuGet does not serve here.
// Only what the project calls: the container interfaces and Resolve<T>.
using System;

namespace Prism.Ioc
{
    public interface IContainerProvider
    {
        object Resolve(Type type);
    }

    /// <summary>The project receives it (RegisterTypes) but registers nothing through it.</summary>
    public interface IContainerRegistry
    {
    }

    public interface IContainerExtension : IContainerProvider, IContainerRegistry
    {
    }

    public static class IContainerProviderExtensions
    {
        public static T Resolve<T>(this IContainerProvider provider)
        {
            return (T)provider.Resolve(typeof(T));
        }
    }
}
