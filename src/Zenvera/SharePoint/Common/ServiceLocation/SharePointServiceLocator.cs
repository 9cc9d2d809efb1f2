using System;
using System.Collections.Generic;
using CommonServiceLocator;
using Zenvera.SharePoint.Common.Configuration;
using Zenvera.SharePoint.Common.Logging;

namespace Zenvera.SharePoint.Common.ServiceLocation
{
    /// <summary>
    /// The service locator of the farm: maps the service interfaces the product asks for to the
    /// classes that serve them.
    /// </summary>
    public static class SharePointServiceLocator
    {
        private static readonly IServiceLocator current = new TypeMappingServiceLocator(new Dictionary<Type, Type>
        {
            { typeof(ILogger), typeof(SharePointLogger) },
            { typeof(IConfigManager), typeof(FarmConfigManager) }
        });

        /// <summary>
        /// The locator; every call returns the same one.
        /// </summary>
        public static IServiceLocator GetCurrent()
        {
            return current;
        }

        /// <summary>
        /// Makes a new instance of the class mapped to the asked-for type.
        /// </summary>
        private sealed class TypeMappingServiceLocator : ServiceLocatorImplBase
        {
            private readonly Dictionary<Type, Type> mappings;

            internal TypeMappingServiceLocator(Dictionary<Type, Type> mappings)
            {
                this.mappings = mappings;
            }

            protected override object DoGetInstance(Type serviceType, string key)
            {
                Type implementation;
                if (!this.mappings.TryGetValue(serviceType, out implementation))
                {
                    throw new ActivationException("No type is mapped to " + serviceType.FullName + ".");
                }
                return Activator.CreateInstance(implementation);
            }

            protected override IEnumerable<object> DoGetAllInstances(Type serviceType)
            {
                Type implementation;
                if (this.mappings.TryGetValue(serviceType, out implementation))
                {
                    yield return Activator.CreateInstance(implementation);
                }
            }
        }
    }
}
