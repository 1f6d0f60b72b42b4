/*
 * Base for view models that share one event aggregator and one storage service across all
 * instances. The first view model constructed fetches both from a BasicServiceLocator, and every
 * view model then registers its own event subscriptions and commands while it is being
 * constructed.
 */
using log4net.Config;
using Prism.Events;
using System.Reflection;
using log4net;
using Common.Models;
using Common.Interfaces;

namespace Common
{
    public abstract class BaseViewModel : ThreadAwareBindableBase
    {
        protected static IEventAggregator EventService { get; set; }
        protected static IStorageService storage { get; set; }

        // Prevents other components from initializing events more than once
        private static bool set_services = false;
       
        // Should be checked before using these but subscriptions may need them regardless
        protected static BasicServiceLocator service_locator;
        private static readonly ILog logger =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        protected abstract void SubscribeToEvents();

        protected abstract void InitializeCommands();

        protected BaseViewModel()
        {
            XmlConfigurator.Configure();

            if (!set_services)
            {
                service_locator = new BasicServiceLocator();
                EventService = service_locator.GetService<IEventAggregator>();
                storage = service_locator.GetService<IStorageService>();

                set_services = true;
            }

            // Both calls run inside this base constructor, before the subclass constructor body,
            // so their overrides must not rely on fields that the subclass constructor assigns.
            SubscribeToEvents();
            InitializeCommands();
        }
    }
}
