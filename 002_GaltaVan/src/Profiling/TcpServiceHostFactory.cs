/*
 * Supplies the TCP bindings and service hosts for the remote channel. GetBinding and
 * GetStreamedBinding each build their binding on the first call and cache it in a field. The
 * streamed variant downgrades message-credential security to transport only and allows streamed
 * responses of any size. The host methods create a host for either a service type or a ready
 * instance at the base address, then add an endpoint for the callback contract.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Diagnostics.CodeAnalysis;

namespace Profiling
{
    /// <summary>
    /// Remote channel for TCP connections.
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses")]
    internal sealed class TcpServiceHostFactory : ServiceFactoryBase
    {
        internal TcpServiceHostFactory(Uri baseAddress, ServiceFactoryOptions options)
            :base(baseAddress, options, null)
        {
        }

        /// <summary>
        /// Resolved once, when the type is first initialized.
        /// </summary>
        private static readonly string TypeName = TypeLoader.GetTypeName("GaltaVan.Profiler.Remote.TcpBindingInfo");

        private Binding binding;
        public override Binding GetBinding()
        {
            if (this.binding == null)
                this.binding = CreateBinding();
            return this.binding;
        }

        public override Binding GetDefaultBinding()
        {
            // Returns the general binding held by the base factory, not one of the cached ones.
            return this.bindingGeneral;
        }

        private Binding bindingProcessControl;
        public override Binding GetStreamedBinding()
        {
            if (this.bindingProcessControl == null)
            {
                NetTcpBinding binding = CreateBinding();
                // Only TransportWithMessageCredential is changed, to plain Transport with no
                // message client credential. Other security modes are kept.
                if (binding.Security.Mode == SecurityMode.TransportWithMessageCredential)
                {
                    binding.Security.Mode = SecurityMode.Transport;
                    binding.Security.Message.ClientCredentialType = MessageCredentialType.None;
                }

                // This channel needs to be able to handle large messages (raw snapshot data)
                binding.TransferMode = TransferMode.StreamedResponse;
                // Int64.MaxValue removes the cap on received message size.
                binding.MaxReceivedMessageSize = Int64.MaxValue;
               
                this.bindingProcessControl = binding;
            }
            return this.bindingProcessControl;
        }

        protected override ServiceHost CreateServiceHost<TService, TCallback>(string fullName, Binding binding)
        {
            // The host builds service instances from the type and listens at the base addresses
            // from the factory.
            ServiceHost serviceHost = new ServiceHost(typeof(TService),baseAddressAndGeneral);
            AddServiceEndpoint<TCallback>(fullName, binding, serviceHost);
        
            return serviceHost;
        }

        protected override ServiceHost CreateServiceHostForObject<TCallback>(object profilerServiceImplementation, string fullName, Binding baseBinding)
        {
            // The given object serves as the single instance for every call.
            ServiceHost serviceHost = new ServiceHost(profilerServiceImplementation, baseAddressAndGeneral);

            AddServiceEndpoint<TCallback>(fullName, baseBinding, serviceHost);

            return serviceHost;
        }
    }
}
