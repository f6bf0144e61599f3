using System;
using System.Collections.Generic;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.ServiceModel.Security.Tokens;

using GaltaVan.Diagnostics;

using GaltaVan.Profiler.Remote.Services;
using GaltaVan.Profiler.RealTime.PerfCounters;

namespace GaltaVan.Profiler.Remote
{
    /// <summary>
    /// Builds the connection settings for a remote server. A null port and null credentials leave
    /// the choice to the implementation.
    /// </summary>
    public interface IBindingInfoFactory
    {
        /// <summary>
        /// The credentials argument is optional and defaults to null.
        /// </summary>
        BindingInfo CreateBindingInfo(string serverName, int? serverPort, RemoteProfilingCredentials credentials = null);
    }

    /// <summary>
    /// Interface implemented by classes that provide binding infor.
    /// </summary>
    public interface IBindingProvider
    {
        /// <summary>
        /// Starts listening for discovery. The callback receives the client id of each requester.
        /// </summary>
        void InitDiscoveryService(string serviceId, DiscoveryCallback callback);

        /// <summary>
        /// Broadcasts a discovery request that carries this client's id so that servers can call
        /// back.
        /// </summary>
        void SendDiscoveryRequest(string clientId);

        /// <summary>
        /// Adds an endpoint for a request/response service.
        /// </summary>
        System.ServiceModel.Description.ServiceEndpoint AddServiceEndPoint(ServiceHost host, Type serviceType, string serviceName);
        /// <summary>
        /// Adds an endpoint for a service that transfers streams, such as file download and upload.
        /// </summary>
        System.ServiceModel.Description.ServiceEndpoint AddStreamingServiceEndPoint(ServiceHost host, Type serviceType, string serviceName);

        /// <summary>
        /// Binding used for multicast discovery.
        /// </summary>
        System.ServiceModel.Channels.Binding GetMulticastBinding();

        BindingInfo GetBindingInfo();

        /// <summary>
        /// Creates a channel factory for the given contract using this provider's binding.
        /// </summary>
        System.ServiceModel.ChannelFactory<TChannel> CreateChannelFactory<TChannel>();

        /// <summary>
        /// Address of the named service on the server.
        /// </summary>
        EndpointAddress GetServiceEndpoint(string serviceName);
    }

    /// <summary>
    /// The connection to a remote server at BaseAddress: the bindings its services use and the
    /// hosts and channel factories built with them. A derived class (TcpServiceHostFactory)
    /// chooses the bindings and how the credentials are applied to hosts and factories.
    /// </summary>
    public abstract class BindingInfo
    {
        private readonly Uri baseAddress;
        private readonly RemoteProfilingCredentials credentials;
        private readonly ICollection<IEndpointBehavior> endpointBehaviors;

        /// <summary>
        /// Creates a channel factory for the given endpoint address.
        /// </summary>
        public delegate TFactory ChannelFactoryCreator<TFactory>(EndpointAddress address);

        protected BindingInfo(Uri baseAddress, RemoteProfilingCredentials credentials, ICollection<IEndpointBehavior> endpointBehaviors)
        {
            if (baseAddress == null)
                throw new ArgumentNullException("baseAddress");
            this.baseAddress = baseAddress;
            this.credentials = credentials;
            this.endpointBehaviors = endpointBehaviors;
        }

        public Uri BaseAddress
        {
            get { return this.baseAddress; }
        }

        /// <summary>
        /// Null when the server needs no credentials.
        /// </summary>
        public RemoteProfilingCredentials Credentials
        {
            get { return this.credentials; }
        }

        /// <summary>
        /// Behaviors added to each channel factory's endpoint; may be null.
        /// </summary>
        protected ICollection<IEndpointBehavior> EndpointBehaviors
        {
            get { return this.endpointBehaviors; }
        }

        /// <summary>
        /// Binding of the request/response and duplex services.
        /// </summary>
        public abstract Binding DefaultBinding { get; }

        public abstract Binding CachedBinding { get; }

        /// <summary>
        /// Binding of the services that transfer streams.
        /// </summary>
        public abstract Binding StreamedBinding { get; }

        /// <summary>
        /// A host that creates TService instances, with an endpoint for TContract at address
        /// (relative to BaseAddress).
        /// </summary>
        public ServiceHost CreateServiceHost<TService, TContract>(string address)
        {
            return this.CreateServiceHost<TService, TContract>(address, this.DefaultBinding);
        }

        /// <summary>
        /// A host of a single service instance, with an endpoint for TContract at address.
        /// </summary>
        public ServiceHost CreateServiceHost<TContract>(object serviceInstance, string address)
        {
            return this.CreateServiceHostFromInstance<TContract>(serviceInstance, address, this.DefaultBinding);
        }

        /// <summary>
        /// Adds an endpoint for another contract of the host's service at address.
        /// </summary>
        public void AddServiceEndpoint<TContract>(ServiceHost host, string address)
        {
            this.AddEndpoint<TContract>(address, this.DefaultBinding, host);
        }

        public ChannelFactory<TContract> CreateChannelFactory<TContract>(string address)
        {
            Binding binding = this.DefaultBinding;
            return this.CreateChannelFactory<TContract>(address,
                delegate(EndpointAddress endpointAddress) { return new ChannelFactory<TContract>(binding, endpointAddress); });
        }

        /// <summary>
        /// A factory of duplex channels whose callbacks go to callbackInstance.
        /// </summary>
        public DuplexChannelFactory<TContract> CreateDuplexChannelFactory<TContract>(string address, object callbackInstance)
        {
            Binding binding = this.DefaultBinding;
            return (DuplexChannelFactory<TContract>)this.CreateChannelFactory<TContract>(address,
                delegate(EndpointAddress endpointAddress) { return new DuplexChannelFactory<TContract>(new InstanceContext(callbackInstance), binding, endpointAddress); });
        }

        protected abstract ServiceHost CreateServiceHost<TService, TContract>(string address, Binding binding);

        protected abstract ServiceHost CreateServiceHostFromInstance<TContract>(object serviceInstance, string address, Binding binding);

        protected abstract void AddEndpoint<TContract>(string address, Binding binding, ServiceHost host);

        protected abstract ChannelFactory<TContract> CreateChannelFactory<TContract>(string address, ChannelFactoryCreator<ChannelFactory<TContract>> createFactory);
    }

    /// <summary>
    /// Invoked with the id of the client that asked to be discovered.
    /// </summary>
    public delegate void DiscoveryCallback(string clientId);

    /// <summary>
    /// Callback through which a server announces itself to a discovering client. It is one-way, so
    /// the server does not wait for a reply.
    /// </summary>
    [ServiceContract]
    interface IProfilerDiscoveryCallback
    {
        /// <summary>
        /// One-way: faults from the client are not returned to the caller.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void NotifyAvailableService(ProfilerServiceDescription serviceDescription);
    }

    /// <summary>
    /// Contract used over the multicast binding to ask servers to call back.
    /// </summary>
    [ServiceContract]
    interface IProfilerDiscoveryMulticast
    {
        /// <summary>
        /// One-way, because a multicast request cannot collect replies.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void RequestDiscoveryCallback(string clientUri);
    }

    /// <summary>
    /// How a client authenticates to a remote profiling service.
    /// </summary>
    public enum RemoteCredentialsType
	{
		/// <summary>
		/// No credentials required.
		/// </summary>
		None,

		/// <summary>
		/// Uses the current account for authentication. If 
		/// the remote service doesn't have an account on 
		/// the same network this would lead to a authentication
		/// failure.
		/// </summary>
		Windows,

		/// <summary>
		/// Authenticates with an explicit user name and password.
		/// </summary>
		UserName,

		/// <summary>
		/// Authenticates with an access key.
		/// </summary>
		AccessKey
	}

	/// <summary>
	/// Kind of item returned by the remote file browser.
	/// </summary>
	public enum FileBrowserItemType {
		Drive,

		Directory,

		File
	}
}

namespace GaltaVan.Profiler.Remote.Server
{
	/// <summary>
	/// Adds discovery support to a service host for direct remote profiling.
	/// </summary>
	public interface IDirectRemoteProfilingDiscovery {
		/// <summary>
		/// Must be called before the host is opened so that the behavior takes effect.
		/// </summary>
		void AddDiscoveryBehavior(ServiceHost host);
	}
}
