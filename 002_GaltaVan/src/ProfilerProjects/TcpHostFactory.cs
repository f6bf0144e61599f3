using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace ProfilerProjects
{
    internal sealed class TcpHostFactory : fE
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TcpHostFactory"/> class.
        /// </summary>
        /// <param name="serviceRoot">The service root.</param>
        /// <param name="protocol">The protocol.</param>
        internal TcpHostFactory(Uri serviceRoot, fW protocol)
            : base(serviceRoot, protocol, null)
        {
        }

        /// <summary>
        /// Gets the default binding, creating it on first use.
        /// </summary>
        public override Binding CreateDefaultBinding()
        {
            // Created lazily and cached, so every caller shares one binding instance.
            if (this.u == null)
            {
                this.u = this.L();
            }

            return u;
        }

        /// <summary>
        /// Gets the basic binding.
        /// </summary>
        public override Binding CreateBasicBinding()
        {
            return d;
        }

        /// <summary>
        /// Gets the streamed binding, creating it on first use.
        /// </summary>
        public override Binding CreateStreamedBinding()
        {
            if (this.J == null)
            {
                NetTcpBinding binding = this.L();

                // Message-level credentials need a server certificate, so streamed endpoints fall
                // back to transport security without message client credentials.
                if (binding.Security.Mode == SecurityMode.TransportWithMessageCredential)
                {
                    // We don't have any server certificates
                    binding.Security.Mode = SecurityMode.Transport;
                    binding.Security.Message.ClientCredentialType = MessageCredentialType.None;
                }

                // Only responses are streamed; requests stay buffered.
                binding.TransferMode = TransferMode.StreamedResponse;

                // long.MaxValue removes the size cap so large streamed responses are not rejected.
                binding.MaxReceivedMessageSize = long.MaxValue;

                this.J = binding;
            }

            return this.J;
        }

        /// <summary>
        /// Creates the server host.
        /// </summary>
        protected override ServiceHost pO<TService, TContract>(string sessionId, Binding binding)
        {
            ServiceHost host = new ServiceHost(typeof(TService), new Uri[] { this.M });
            this.v<TContract>(sessionId, binding, host);

            return host;
        }

        /// <summary>
        /// Creates the server host.
        /// </summary>
        protected override ServiceHost Q<TContract>(object servicePrototype, string sessionId, Binding binding)
        {
            ServiceHost host = new ServiceHost(servicePrototype, new Uri[] { this.M });
            this.v<TContract>(sessionId, binding, host);

            return host;
        }
    }
}
