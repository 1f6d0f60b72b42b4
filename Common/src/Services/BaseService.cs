/*
 * Base for services that gives each instance its own BasicServiceLocator and event aggregator,
 * both ready before the derived constructors run.
 */
using System.Composition;
using Prism.Events;
using Common.Models;

namespace Common.Services
{
    public class BaseService
    {
        protected BasicServiceLocator service_locator;
        protected IEventAggregator eventService;
        
        protected BaseService()
        {
            service_locator = new BasicServiceLocator();
            eventService = service_locator.GetService<IEventAggregator>();
        }
    }
}
