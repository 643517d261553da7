using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using CommonServiceLocator;

namespace NanoAppLib
{
    /// <summary>
    /// Bridges the CommonServiceLocator API to an Autofac container.
    /// </summary>
    public class AutofacServiceLocator : ServiceLocatorImplBase
    {
        private readonly IComponentContext _container;

        public AutofacServiceLocator(IComponentContext container)
        {
            _container = container;
        }

        protected override object DoGetInstance(Type serviceType, string key)
        {
            // A null key resolves the default registration; any other key resolves the
            // registration with that name.
            return key == null ? _container.Resolve(serviceType) : _container.ResolveNamed(key, serviceType);
        }

        protected override IEnumerable<object> DoGetAllInstances(Type serviceType)
        {
            // Resolving IEnumerable<T> returns every registration for the type; ToList
            // materialises them before returning.
            return ((IEnumerable<object>)_container.Resolve(typeof(IEnumerable<>).MakeGenericType(serviceType))).ToList();
        }
    }
}
