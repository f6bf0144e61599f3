/*
 * Creates the WCF net.tcp bindings, service hosts and client channel factories, all addressed
 * relative to one base address and shaped by the server credentials. With no credentials, or type
 * None, security is off. Windows keeps NetTcpBinding's default security. UserName uses transport
 * security with message-level user name credentials, and endpoints get a "_Credentials" path
 * suffix on both host and client, so both sides must use the same credential type. The regular and
 * streamed bindings are built on first use and cached.
 */
using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Security;

namespace Profiling.Sessions
{
    internal sealed partial class TcpProxyFactory : ProxyFactoryBase
    {
        static TcpProxyFactory()
        {
            log = LogManager.GetLogger("GaltaVan.Profiler.Remote.TcpBindingInfo");
        }

        internal TcpProxyFactory(Uri baseAddress, ServerCredentials credentials) :
            base(baseAddress, credentials, null)
        {
        }

        public override Binding GetCachedBinding()
        {
            // The binding is built on the first call and the same instance is returned afterwards.
            if (this.binding == null)
            {
                this.binding = CreateBinding();
            }
            return this.binding;
        }

        public override Binding GetBinding()
        {
            // Unlike the other two getters, this returns the field as it is and does not build a
            // binding.
            return this.pollingBinding;
        }

        public override Binding GetStreamedBinding()
        {
            if( this.streamedBinding == null )
            {
                NetTcpBinding streamingInfo = CreateBinding();
                // Message-level credentials are dropped in favour of transport security only,
                // because WCF message security cannot be combined with streamed transfer.
                if( streamingInfo.Security.Mode == SecurityMode.TransportWithMessageCredential )
                {
                    streamingInfo.Security.Mode = SecurityMode.Transport;
                    streamingInfo.Security.Message.ClientCredentialType = MessageCredentialType.None;
                }
                // StreamedResponse streams only the replies, while requests stay buffered. The
                // maximum received size is set to Int64.MaxValue so large streamed replies are not
                // cut off.
                streamingInfo.TransferMode = TransferMode.StreamedResponse;
                streamingInfo.MaxReceivedMessageSize = Int64.MaxValue;

                this.streamedBinding = streamingInfo;
            }

            return this.streamedBinding;
        }

        protected override ServiceHost CreateServiceHost<TService, TContract>( string path, Binding binding )
        {
            ServiceHost service = new ServiceHost( typeof( TService ), new Uri[] { this.baseAddress } );
            this.AddEndpoint<TContract>( path, binding, service );
            return service;
        }

        protected override ServiceHost CreateHostForInstance<TContract>( object singletonInstance, string path, Binding binding )
        {
            ServiceHost service = new ServiceHost( singletonInstance, new Uri[] { this.baseAddress } );
            this.AddEndpoint<TContract>( path, binding, service );
            return service;
        }

        void AddEndpoint<TContract>( string path, Binding binding, ServiceHost service )
        {
            if( this.credentials != null && this.credentials.Type == CredentialType.UserName )
            {
                // For UserName credentials the endpoint path gets the "_Credentials" suffix, and
                // the host presents the server certificate from CertificateStore.
                service.AddServiceEndpoint( typeof( TContract ), binding, path + "_Credentials" );
                
                service.Credentials.ServiceCertificate.Certificate = CertificateStore.GetServerCertificate();
                service.Credentials.ClientCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.None; 
                return;
            }
            service.AddServiceEndpoint( typeof( TContract ), binding, path );
        }

        protected override ChannelFactory<TContract> CreateChannelFactory<TContract>( string path, ProxyFactoryBase.FactoryCreator<ChannelFactory<TContract>> factoryCreator )
        {
            ChannelFactory<TContract> factory;

            if( this.credentials != null && this.credentials.Type == CredentialType.UserName )
            {
                // This mirrors the host side: the same suffixed path, plus a fixed DNS identity
                // that the client expects from the service.
                EndpointAddress endptAddr = new EndpointAddress(
                          new Uri( this.baseAddress, path + "_Credentials" ),
                          EndpointIdentity.CreateDnsIdentity( "nmpcore" )
                     );
                factory = factoryCreator( endptAddr );
                factory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.None;

                string fullUserName = this.credentials.UserName;
                string userName = fullUserName;
                string userDomain = ".";
                if( !string.IsNullOrEmpty( fullUserName ) )
                {
                    string[] parts = fullUserName.Split( '\\' );
                    if( parts.Length == 2 )
                    {
                        userDomain = parts[0];
                        userName = parts[1];
                    }
                }
                NetworkCredential networkCredential = new NetworkCredential( userName, this.credentials.Password, userDomain );

                // The full name, including any domain prefix, is what the factory sends as the
                // user name.
                factory.Credentials.UserName.UserName = fullUserName;
                factory.Credentials.UserName.Password = networkCredential.Password;
            }
            else
            {
                EndpointAddress endptAddr = new EndpointAddress( new Uri( this.baseAddress, path ) );
                factory = factoryCreator( endptAddr );
            }

            // Endpoint behaviors are added to every factory, whatever the credential type.
            if( this.endpointBehaviors != null )
            {
                foreach( IEndpointBehavior behavior in this.endpointBehaviors )
                {
                    factory.Endpoint.Behaviors.Add( behavior );
                }
            }

            return factory;
        }

        private NetTcpBinding CreateBinding()
        {
            NetTcpBinding tcpBinding = new NetTcpBinding();
            // ReceiveTimeout is set to TimeSpan.MaxValue so that an idle channel is not closed by
            // the receive timeout.
            tcpBinding.ReceiveTimeout = TimeSpan.MaxValue;
            if( this.credentials == null || this.credentials.Type == CredentialType.None )
            {
                tcpBinding.Security.Mode = SecurityMode.None;
            }
            else
            {
                switch( this.credentials.Type )
                {
                    case CredentialType.Windows:
                        // Windows keeps the binding's default security settings.
                        break;
                    case CredentialType.UserName:
                        tcpBinding.Security.Mode = SecurityMode.TransportWithMessageCredential;
                        tcpBinding.Security.Transport.ClientCredentialType = TcpClientCredentialType.None;
                        tcpBinding.Security.Message.ClientCredentialType = MessageCredentialType.UserName;
                        break;
                    case CredentialType.AccessKey:
                        // AccessKey and unknown types throw, so no binding can be built for them.
                        throw new NotImplementedException( "AccessKey credendtials not implemented." );
                    default:
                        throw new InvalidOperationException( "Invalid credentials type." );
                }
            }
            return tcpBinding;
        }
    }
}
