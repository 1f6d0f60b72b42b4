/*
 * Adapts a MEF CompositionHost to the CommonServiceLocator base class, so that every
 * ServiceLocator lookup becomes a GetExport or GetExports call on Host.
 */
using CommonServiceLocator;
using System;
using System.Collections.Generic;
using System.Composition.Hosting;

namespace PlayerClient
{
    internal class AllServiceLocator : ServiceLocatorImplBase
    {
        /// <summary>
        /// Assigned in App.Init before the locator is installed; a lookup made before then
        /// dereferences null.
        /// </summary>
        public static CompositionHost Host;

        protected override IEnumerable<object> DoGetAllInstances(Type serviceType)
        {
            return Host.GetExports(serviceType);
        }

        protected override object DoGetInstance(Type serviceType, string key)
        {
            return Host.GetExport(serviceType, key);
        }
    }
}
