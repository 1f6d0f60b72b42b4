// Stand-in for PrismApplicationBase (Prism.Wpf) and Prism.Unity.PrismApplication (Prism.Unity.Wpf),
// which NuGet does not serve here. Only the startup sequence and the overridable members the
// project's App uses, on a Unity container.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Markup;
using CommonServiceLocator;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;
using Unity;

[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Unity")]
[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Regions")]

namespace Prism
{
    public abstract class PrismApplicationBase : Application
    {
        private IContainerExtension containerExtension;

        public IContainerProvider Container => containerExtension;

        /// <summary>
        /// Container with the framework singletons, then RegisterTypes, ConfigureModuleCatalog,
        /// the service locator, CreateShell, InitializeShell, the WhenAvailable modules, OnInitialized.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            containerExtension = CreateContainerExtension();
            RegisterTypes(containerExtension);

            IModuleCatalog catalog = (IModuleCatalog)containerExtension.Resolve(typeof(IModuleCatalog));
            ConfigureModuleCatalog(catalog);

            SetServiceLocator(containerExtension);

            Window shell = CreateShell();
            if (shell != null)
            {
                RegionManager.SetRegionManager(shell, (IRegionManager)containerExtension.Resolve(typeof(IRegionManager)));
                MainWindow = shell;
            }
            // MainWindow is already set above, and this InitializeShell does nothing, whereas
            // Prism's base InitializeShell is what sets MainWindow to the shell.
            InitializeShell(shell);

            ((ModuleManager)containerExtension.Resolve(typeof(IModuleManager))).Run(catalog, containerExtension);

            OnInitialized();
        }

        /// <summary>A container holding one IEventAggregator, IRegionManager, IModuleCatalog and IModuleManager.</summary>
        private protected abstract IContainerExtension CreateContainerExtension();

        /// <summary>Points ServiceLocator.Current at the container.</summary>
        private protected abstract void SetServiceLocator(IContainerExtension container);

        protected abstract Window CreateShell();

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected virtual void ConfigureModuleCatalog(IModuleCatalog moduleCatalog)
        {
        }

        protected virtual void InitializeShell(Window shell)
        {
        }

        protected virtual void OnInitialized()
        {
            MainWindow?.Show();
        }
    }
}

namespace Prism.Unity
{
    public abstract class PrismApplication : PrismApplicationBase
    {
        private protected override IContainerExtension CreateContainerExtension()
        {
            // Only these four framework services are registered, unlike Prism, which registers
            // many more before RegisterTypes.
            IUnityContainer container = new UnityContainer();
            container.RegisterSingleton<IEventAggregator, EventAggregator>();
            container.RegisterSingleton<IRegionManager, RegionManager>();
            container.RegisterSingleton<IModuleCatalog, ModuleCatalog>();
            container.RegisterSingleton<IModuleManager, ModuleManager>();
            return new UnityContainerExtension(container);
        }

        private protected override void SetServiceLocator(IContainerExtension container)
        {
            IServiceLocator locator = new UnityServiceLocatorAdapter(((UnityContainerExtension)container).Instance);
            ServiceLocator.SetLocatorProvider(() => locator);
        }
    }

    internal class UnityContainerExtension : IContainerExtension
    {
        public UnityContainerExtension(IUnityContainer container)
        {
            Instance = container;
        }

        public IUnityContainer Instance { get; }

        public object Resolve(Type type)
        {
            return Instance.Resolve(type, null);
        }
    }

    /// <summary>Unity behind CommonServiceLocator; a failed resolve becomes ActivationException (base class).</summary>
    internal class UnityServiceLocatorAdapter : ServiceLocatorImplBase
    {
        private readonly IUnityContainer container;

        public UnityServiceLocatorAdapter(IUnityContainer container)
        {
            this.container = container;
        }

        protected override object DoGetInstance(Type serviceType, string key)
        {
            return container.Resolve(serviceType, key);
        }

        protected override IEnumerable<object> DoGetAllInstances(Type serviceType)
        {
            return container.ResolveAll(serviceType);
        }
    }
}
