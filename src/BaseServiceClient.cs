using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Zenvera.Service
{
    /// <summary>
    /// Reaches the service application through its proxy: the proxy's load balancer gives the
    /// endpoint address, the proxy's client configuration the binding.
    /// </summary>
    public abstract class BaseServiceClient
    {
        /// <summary>
        /// The client.config endpoint whose binding the channels use.
        /// </summary>
        private const string EndpointConfigurationName = "http";

        public delegate void CodeToExecuteOnChannel<T>(T channel);

        /// <summary>
        /// The service file of the endpoint, relative to the address the load balancer gives.
        /// </summary>
        protected abstract string EndPoint { get; }

        /// <summary>
        /// The proxy of the context's default proxy group, else the farm's first one.
        /// </summary>
        private static ZenveraServiceApplicationProxy GetProxy()
        {
            ZenveraServiceApplicationProxy proxy = SPServiceContext.Current.GetDefaultProxy(typeof(ZenveraServiceApplicationProxy)) as ZenveraServiceApplicationProxy;
            if (proxy == null)
            {
                ZenveraServiceProxy serviceProxy = SPFarm.Local.ServiceProxies.GetValue<ZenveraServiceProxy>();
                proxy = serviceProxy == null ? null : serviceProxy.ApplicationProxies.OfType<ZenveraServiceApplicationProxy>().FirstOrDefault();
            }
            if (proxy == null)
            {
                throw new InvalidOperationException("No Zenvera service application proxy is available in this farm.");
            }
            return proxy;
        }

        /// <summary>
        /// A channel factory for the address with the binding, as configured, of the client
        /// configuration's endpoint.
        /// </summary>
        private static ChannelFactory<T> CreateChannelFactory<T>(System.Configuration.Configuration configuration, EndpointAddress address)
        {
            ServiceModelSectionGroup serviceModel = ServiceModelSectionGroup.GetSectionGroup(configuration);
            ChannelEndpointElement endpoint = serviceModel.Client.Endpoints.Cast<ChannelEndpointElement>().First(e => e.Name == EndpointConfigurationName);
            BindingCollectionElement bindings = serviceModel.Bindings[endpoint.Binding];
            Binding binding = (Binding)Activator.CreateInstance(bindings.BindingType);
            IBindingConfigurationElement configured = bindings.ConfiguredBindings.FirstOrDefault(b => b.Name == endpoint.BindingConfiguration);
            if (configured != null)
            {
                configured.ApplyConfiguration(binding);
            }
            return new ChannelFactory<T>(binding, address);
        }

        /// <summary>
        /// Opens a channel to the endpoint, runs the code on it and closes it; the channel is
        /// aborted and the balancer told when the call fails to communicate.
        /// </summary>
        protected void ExecuteOnChannel<T>(CodeToExecuteOnChannel<T> codeBlock, bool asProcess)
        {
            ZenveraServiceApplicationProxy proxy = GetProxy();
            SPServiceLoadBalancerContext loadBalancerContext = proxy.LoadBalancer.BeginOperation();
            try
            {
                ChannelFactory<T> factory = CreateChannelFactory<T>(proxy.Configuration, new EndpointAddress(new Uri(loadBalancerContext.EndpointAddress, this.EndPoint)));
                T channel = factory.CreateChannel();
                ICommunicationObject communication = (ICommunicationObject)channel;
                try
                {
                    codeBlock(channel);
                    communication.Close();
                }
                catch (FaultException)
                {
                    communication.Abort();
                    throw;
                }
                catch (CommunicationException)
                {
                    communication.Abort();
                    loadBalancerContext.Status = SPServiceLoadBalancerStatus.Failed;
                    throw;
                }
                catch (TimeoutException)
                {
                    communication.Abort();
                    loadBalancerContext.Status = SPServiceLoadBalancerStatus.Failed;
                    throw;
                }
                finally
                {
                    factory.Close();
                }
            }
            finally
            {
                loadBalancerContext.EndOperation();
            }
        }
    }
}
