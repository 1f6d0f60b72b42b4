// Stand-in for Prism.Modularity (Prism.Core / Prism.Wpf), which NuGet does not serve here.
// Only what the project calls: IModule, the module catalog and ModuleInfo; the module manager
// creates every WhenAvailable module at startup. ModuleInitializer only exists for App's MEF conventions.
using System;
using System.Collections.Generic;
using Prism.Ioc;

namespace Prism.Modularity
{
    public interface IModule
    {
        void RegisterTypes(IContainerRegistry containerRegistry);

        void OnInitialized(IContainerProvider containerProvider);
    }

    public enum InitializationMode
    {
        WhenAvailable,
        OnDemand
    }

    public interface IModuleInfo
    {
        string ModuleName { get; set; }

        /// <summary>Assembly-qualified name of the module type.</summary>
        string ModuleType { get; set; }

        InitializationMode InitializationMode { get; set; }
    }

    public class ModuleInfo : IModuleInfo
    {
        public string ModuleName { get; set; }

        public string ModuleType { get; set; }

        public InitializationMode InitializationMode { get; set; }
    }

    public interface IModuleCatalog
    {
        IEnumerable<IModuleInfo> Modules { get; }

        IModuleCatalog AddModule(IModuleInfo moduleInfo);
    }

    public class ModuleCatalog : IModuleCatalog
    {
        private readonly List<IModuleInfo> modules = new List<IModuleInfo>();

        public IEnumerable<IModuleInfo> Modules => modules;

        public IModuleCatalog AddModule(IModuleInfo moduleInfo)
        {
            modules.Add(moduleInfo);
            return this;
        }
    }

    public interface IModuleManager
    {
    }

    public class ModuleManager : IModuleManager
    {
        /// <summary>
        /// Creates each WhenAvailable module through the container, in catalog order, and calls
        /// RegisterTypes then OnInitialized on it.
        /// </summary>
        internal void Run(IModuleCatalog catalog, IContainerExtension container)
        {
            foreach (IModuleInfo info in catalog.Modules)
            {
                if (info.InitializationMode != InitializationMode.WhenAvailable)
                {
                    continue;
                }

                IModule module = (IModule)container.Resolve(Type.GetType(info.ModuleType, true));
                module.RegisterTypes(container);
                module.OnInitialized(container);
            }
        }
    }

    public class ModuleInitializer
    {
    }
}
