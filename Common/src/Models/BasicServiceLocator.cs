/*
 * Resolves services from the global CommonServiceLocator. The constructor configures log4net and
 * resolves the event aggregator. GetService returns the resolved instance, or logs the failure,
 * reports the type to IErrorHandlerService and returns null.
 */
using Common.Interfaces;
using CommonServiceLocator;
using log4net;
using Prism.Events;
using System.Reflection;

namespace Common.Models
{
    public class BasicServiceLocator
    {
        private IEventAggregator EventService;
        private IErrorHandlerService error_handler;
        protected static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public BasicServiceLocator()
        {
            log4net.Config.XmlConfigurator.Configure();
            EventService = ServiceLocator.Current.TryResolve<IEventAggregator>();
        }

        /// <summary>
        /// Callers must handle null. An unresolved T is logged and passed to the error handler's
        /// AddServiceError.
        /// </summary>
        public T GetService<T>() where T: class
        {
           
            var service = ServiceLocator.Current.TryResolve<T>();
            if (service != null) return service;

            logger.Error("Failed to resolve service: " + typeof(T).FullName);

            IErrorHandlerService error_handler = ServiceLocator.Current.TryResolve<IErrorHandlerService>();
            error_handler.AddServiceError(typeof(T));

            return null;
        }
    }
}
