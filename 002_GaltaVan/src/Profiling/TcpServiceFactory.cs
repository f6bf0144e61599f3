/*
 * Supplies NetTcp bindings, service hosts and client channel factories for remote profiler
 * services. The credential type in the base options drives each choice. Missing options or None
 * give an unsecured binding, and Windows keeps the NetTcpBinding defaults. ServerChannel uses
 * transport security with username message credentials and endpoints whose route gets a
 * "_Credentials" suffix, and certificate validation mode is set to None on both sides. The default
 * and streaming bindings are built lazily and cached per instance.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Profiling
{
    /// <summary>
	/// TCP 等の wcf を使って通信を行うクラスです。
	/// </summary>
	internal sealed class TcpServiceFactory : ServiceFactoryBase
	{
		private static readonly Logger logger;

		/// <summary>
		/// Built on the first read of DefaultBinding and reused afterward.
		/// </summary>
		private Binding defaultBinding;

		/// <summary>
		/// Built on the first read of StreamingBinding and reused afterward.
		/// </summary>
		private Binding streamingBinding;

		static TcpServiceFactory()
		{
            logger = LoggerFactory.J("GaltaVan.Profiler.Remote.TcpBindingInfo");
		}

        internal TcpServiceFactory(Uri uri, ServiceOptions credentialsInfo)
            : base(uri, credentialsInfo, null)
		{
		}

		public override Binding DefaultBinding
		{
			get
			{
				if (this.defaultBinding == null)
				{
					this.defaultBinding = this.CreateTcpBinding();
				}
				return this.defaultBinding;
			}
		}
		public override Binding SharedBinding
		{
			get
			{
				return this.K;
			}
		}
		public override Binding StreamingBinding
		{
			get
			{
				if (this.streamingBinding == null)
				{
					NetTcpBinding netTcp = this.CreateTcpBinding();
					// WCF streaming does not support message-level security, so
					// TransportWithMessageCredential is reduced to Transport with no message
					// credential.
					if (netTcp.Security.Mode == SecurityMode.TransportWithMessageCredential)
					{
						netTcp.Security.Mode = SecurityMode.Transport;
						netTcp.Security.Message.ClientCredentialType = MessageCredentialType.None;
					}
					// Only responses are streamed while requests stay buffered; the long.MaxValue
					// limit removes the size cap on streamed replies.
					netTcp.TransferMode = TransferMode.StreamedResponse;
					netTcp.MaxReceivedMessageSize = long.MaxValue;
					this.streamingBinding = netTcp;
				}
				return this.streamingBinding;
			}
		}

		/// <summary>
		/// The endpoint is added through AddEndpoint so route naming matches what
		/// CreateChannelFactory dials.
		/// </summary>
		protected override ServiceHost CreateHostForType<TService, TContract>(string route, Binding binding)
		{
			ServiceHost host = new ServiceHost(typeof(TService), new Uri[]
			{
				this.j
			});
			this.AddEndpoint<TContract>(route, binding, host);
			return host;
		}
		/// <summary>
		/// Hosting an existing instance requires the service class to use
		/// InstanceContextMode.Single, or WCF throws when the host is built.
		/// </summary>
		protected override ServiceHost CreateHostForInstance<TContract>(object singletonService, string route, Binding binding)
		{
			ServiceHost host = new ServiceHost(singletonService, new Uri[]
			{
				this.j
			});
			this.AddEndpoint<TContract>(route, binding, host);
			return host;
		}

		/// <summary>
		/// This branch must agree with CreateChannelFactory: for ServerChannel both append
		/// "_Credentials", so route "Session" is served and dialed as "Session_Credentials"; other
		/// cases use the plain route.
		/// </summary>
		private void AddEndpoint<TContract>(string route, Binding binding, ServiceHost serviceHost)
		{
			if (this.v != null && this.v.l == CredentialType.ServerChannel)
			{
				serviceHost.AddServiceEndpoint(typeof(TContract), binding, route + "_Credentials");
                // The server presents this certificate for transport security, and client
                // certificates are not validated.
                serviceHost.Credentials.ServiceCertificate.Certificate = CertificateProvider.Y();
				serviceHost.Credentials.ClientCertificate.Authentication.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.None;
			}
			else
			{
				serviceHost.AddServiceEndpoint(typeof(TContract), binding, route);
			}
		}

		protected override ChannelFactory<TChannel> CreateChannelFactory<TChannel>(string route, ServiceFactoryBase.ChannelFactoryCreator<ChannelFactory<TChannel>> create)
		{
			ChannelFactory<TChannel> channelFactory;
			if (this.v != null && this.v.l == CredentialType.ServerChannel)
			{
				// WCF checks this DNS identity against the name in the server certificate, so the
				// two must match for the call to succeed.
				EndpointAddress targetAddress2 = new EndpointAddress(new Uri(this.j, route + "_Credentials"), EndpointIdentity.CreateDnsIdentity("nmpcore"), new AddressHeader[0]);
				channelFactory = create(targetAddress2);
				channelFactory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.None;
				string username = this.v.q;
				string usernameWithoutDomain = username;
				string domain = ".";
				if (!String.IsNullOrEmpty(username))
				{
					string[] parts = username.Split(new char[] { '\\' });
					if (parts.Length == 2)
					{
						domain = parts[0];
						usernameWithoutDomain = parts[1];
					}
				}
				System.Net.NetworkCredential networkCredentials = new System.Net.NetworkCredential(usernameWithoutDomain, this.v.x, domain);

				// The original name, including any domain prefix, is sent as the username.
				channelFactory.Credentials.UserName.UserName = username;
				channelFactory.Credentials.UserName.Password = networkCredentials.Password;
			}
			else
			{
				EndpointAddress targetAddress = new EndpointAddress(new Uri(this.j, route), new AddressHeader[0]);
				channelFactory = create(targetAddress);
			}
			// Any endpoint behaviors in cb_ are added to every factory, whichever branch built it.
			if (this.cb_ != null)
			{
				foreach (System.ServiceModel.Description.IEndpointBehavior behavior in this.cb_)
				{
					channelFactory.Endpoint.Behaviors.Add(behavior);
				}
			}
			return channelFactory;
		}
		private NetTcpBinding CreateTcpBinding()
		{
			NetTcpBinding netTcp = new NetTcpBinding();
			// An unlimited ReceiveTimeout stops WCF from closing sessions that sit idle.
			netTcp.ReceiveTimeout = TimeSpan.MaxValue;
			if (this.v == null || this.v.l == CredentialType.None)
			{
				netTcp.Security.Mode = SecurityMode.None;
			}
			else
			{
				switch (this.v.l)
				{
				// Windows leaves the NetTcpBinding default security untouched.
				case CredentialType.Windows:
					break;
				case CredentialType.ServerChannel:
					netTcp.Security.Mode = SecurityMode.TransportWithMessageCredential;
					netTcp.Security.Transport.ClientCredentialType = TcpClientCredentialType.None;
					netTcp.Security.Message.ClientCredentialType = MessageCredentialType.UserName;
					return netTcp;
				case CredentialType.AccessKey:
					throw new NotImplementedException("AccessKey credendtials not implemented.");
				// Any credential type not listed here throws InvalidOperationException.
				default:
					throw new InvalidOperationException("Invalid credentials type.");
				}
			}
			return netTcp;
		}
	}
}
