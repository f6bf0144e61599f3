/*
 * Builds WCF NetTcp bindings, service hosts and channel factories for a remoting client, choosing
 * the security set-up from the client's credentials. CreateBinding maps the credential type to a
 * security mode; DefaultBinding caches one binding, and StreamingBinding caches a second one
 * changed for streamed responses. When user-name credentials are set, hosts and factories both use
 * the endpoint address with "_Credentials" appended, so the two sides stay matched; endpoints for
 * other credential types use the plain address.
 */
using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Security;

namespace Profiler
{
    /// <summary>
    /// Remoting client communicating over TCP.
    /// </summary>
    internal sealed class TcpProfilerClient : RemotingClientBase
    {
        private static readonly Type bindingInfoType = TypeLoader.LoadType("GaltaVan.Profiler.Remote.TcpBindingInfo");

        /// <summary>
        /// Created on first use of DefaultBinding and reused afterwards.
        /// </summary>
        private NetTcpBinding cachedBinding;
        /// <summary>
        /// Kept apart from cachedBinding because it is changed for streaming and must not alter the
        /// default binding.
        /// </summary>
        private NetTcpBinding streamingBinding;

        internal TcpProfilerClient(Uri url, RemoteCredentials credentials)
            : base(url, credentials, null)
        {
        }

        public override Binding DefaultBinding
        {
            get
            {
                if (cachedBinding == null)
                {
                    cachedBinding = CreateBinding();
                }
                return cachedBinding;
            }
        }

        public override Binding CurrentBinding
        {
            get
            {
                return ConfiguredBinding;
            }
        }

        public override Binding StreamingBinding
        {
            get
            {
                if (streamingBinding == null)
                {
                    NetTcpBinding binding = CreateBinding();
                    // WCF message-level security needs buffered messages, so streaming keeps only
                    // transport security when user-name credentials would have added message
                    // security.
                    if (binding.Security.Mode == SecurityMode.TransportWithMessageCredential)
                    {
                        binding.Security.Mode = SecurityMode.Transport;
                        binding.Security.Message.ClientCredentialType = MessageCredentialType.None;
                    }
                    binding.TransferMode = TransferMode.StreamedResponse;
                    // Removes the size cap so large streamed responses are not rejected.
                    binding.MaxReceivedMessageSize = long.MaxValue;
                    streamingBinding = binding;
                }
                return streamingBinding;
            }
        }

        protected override ServiceHost CreateHost<TService, TContract>(string address, Binding binding)
        {
            ServiceHost host = new ServiceHost(typeof(TService), new Uri[] { BaseAddress });
            AddEndpoint<TContract>(address, binding, host);
            return host;
        }

        protected override ServiceHost CreateHostForInstance<TContract>(object instance, string address, Binding binding)
        {
            ServiceHost host = new ServiceHost(instance, new Uri[] { BaseAddress });
            AddEndpoint<TContract>(address, binding, host);
            return host;
        }

        private void AddEndpoint<TContract>(string address, Binding binding, ServiceHost host)
        {
            // User-name credentials add the endpoint under the suffixed address together with a
            // service certificate; the plain address is used otherwise.
            if (credentials != null && credentials.Type == CredentialsType.UserName)
            {
                host.AddServiceEndpoint(typeof(TContract), binding, address + "_Credentials");
                host.Credentials.ServiceCertificate.Certificate = CertificateStore.GetServiceCertificate();
                host.Credentials.ClientCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.None;
                return;
            }

            host.AddServiceEndpoint(typeof(TContract), binding, address);
        }

        protected override ChannelFactory<TChannel> CreateChannelFactory<TChannel>(string address, RemotingClientBase.ChannelFactoryCreator<ChannelFactory<TChannel>> createFactory)
        {
            ChannelFactory<TChannel> factory;

            // Must use the same suffixed address as AddEndpoint so the client reaches the endpoint
            // the host opened for user-name credentials.
            if (credentials != null && credentials.Type == CredentialsType.UserName)
            {
                EndpointAddress endpointAddress = new EndpointAddress(
                    new Uri(BaseAddress, address + "_Credentials"),
                    EndpointIdentity.CreateDnsIdentity("nmpcore"));
                factory = createFactory(endpointAddress);
                factory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.None;

                string userName = credentials.UserName;
                string accountName = userName;
                string domain = ".";
                if (!string.IsNullOrEmpty(userName))
                {
                    string[] parts = userName.Split('\\');
                    if (parts.Length == 2)
                    {
                        domain = parts[0];
                        accountName = parts[1];
                    }
                }

                NetworkCredential networkCredential = new NetworkCredential(accountName, credentials.Password, domain);
                // The full name, including any domain prefix, is sent as the user name.
                factory.Credentials.UserName.UserName = userName;
                factory.Credentials.UserName.Password = networkCredential.Password;
            }
            else
            {
                EndpointAddress endpointAddress = new EndpointAddress(new Uri(BaseAddress, address));
                factory = createFactory(endpointAddress);
            }

            // Any configured endpoint behaviors are added to every factory, whatever the
            // credential type.
            if (endpointBehaviors != null)
            {
                foreach (IEndpointBehavior behavior in endpointBehaviors)
                {
                    factory.Endpoint.Behaviors.Add(behavior);
                }
            }

            return factory;
        }

        private NetTcpBinding CreateBinding()
        {
            NetTcpBinding binding = new NetTcpBinding();
            // The maximum receive timeout keeps idle connections from being closed because of the
            // receive timeout.
            binding.ReceiveTimeout = TimeSpan.MaxValue;

            // No credentials, or a type value of 0, turns security off completely.
            if (credentials == null || credentials.Type == 0)
            {
                binding.Security.Mode = SecurityMode.None;
            }
            else
            {
                switch (credentials.Type)
                {
                    case CredentialsType.Windows:
                        // Windows credentials keep the NetTcpBinding default security settings.
                        break;
                    case CredentialsType.UserName:
                        binding.Security.Mode = SecurityMode.TransportWithMessageCredential;
                        binding.Security.Transport.ClientCredentialType = TcpClientCredentialType.None;
                        binding.Security.Message.ClientCredentialType = MessageCredentialType.UserName;
                        break;
                    case CredentialsType.AccessKey:
                        // Both this and the default case throw from CreateBinding, so
                        // DefaultBinding and StreamingBinding throw too for these credential
                        // types.
                        throw new NotImplementedException("AccessKey credendtials not implemented.");
                    default:
                        throw new InvalidOperationException("Invalid credentials type.");
                }
            }

            return binding;
        }
    }
}
