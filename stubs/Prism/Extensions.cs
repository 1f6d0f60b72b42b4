// Stand-in for two extension classes that Prism.Wpf ships under non-Prism namespaces
// (NuGet does not serve Prism here): ServiceLocatorExtensions.TryResolve<T> and Collection<T>.AddRange.
using System.Collections.Generic;
using CommonServiceLocator;

namespace CommonServiceLocator
{
    public static class ServiceLocatorExtensions
    {
        /// <summary>The resolved instance, or null when the locator cannot resolve T.</summary>
        public static T TryResolve<T>(this IServiceLocator locator) where T : class
        {
            try
            {
                return locator.GetInstance<T>();
            }
            catch (ActivationException)
            {
                return null;
            }
        }
    }
}

namespace System.Collections.ObjectModel
{
    public static class CollectionExtensions
    {
        public static Collection<T> AddRange<T>(this Collection<T> collection, IEnumerable<T> items)
        {
            foreach (T item in items)
            {
                collection.Add(item);
            }
            return collection;
        }
    }
}
