using Prism.Ioc;
using Prism.Modularity;

namespace Common
{
    /// <summary>
    /// Prism calls RegisterTypes before OnInitialized, so views go into regions only after
    /// registration has run.
    /// </summary>
    public abstract class BaseModule : IModule
    {
        public void OnInitialized(IContainerProvider containerProvider)
        {
            AddModuleViewsToRegions();
        }

        /// <summary>
        /// Region Adapter have to intercept in their own content sets
        /// </summary>
        protected abstract void AddModuleViewsToRegions();

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
        }
    }
}
