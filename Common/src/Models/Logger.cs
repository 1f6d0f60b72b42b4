/*
 * A base class whose protected constructor configures log4net from the XML configuration each time
 * a subclass instance is built, and which shares one static logger.
 */
using log4net;
using System.Reflection;

namespace Common.Models
{
    public class Logger
    {
        protected static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The field starts false for each new instance, so initialize always configures.
        /// </summary>
        private bool init = false;
        protected Logger()
        {
            initialize();
            init = true;
        }
        private void initialize()
        {
            if (!init)
            {
                log4net.Config.XmlConfigurator.Configure();
            }
        }
    }
}
