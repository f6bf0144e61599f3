/*
 * Builds WCF net.tcp bindings, service hosts and client channel factories for remote profiling,
 * and chooses the security settings from the configured credentials. CreateTcpBinding derives the
 * security mode from the credential type. DefaultBinding and StreamedBinding build their bindings
 * on first access and reuse them afterwards. With user-name credentials, both the host and the
 * client add "_Credentials" to the endpoint address, so the two sides meet on the same name.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Security;

using GaltaVan.Diagnostics;
using GaltaVan.Profiler.Remote;

namespace Profiling
{
	internal sealed class TcpServiceHostFactory : BindingInfo
	{
		#region Fields

		private static readonly ILogger bindingInfo = LoggerManager.GetLogger("GaltaVan.Profiler.Remote.TcpBindingInfo");

		private Binding defaultBindingCache;
		private Binding cachedBinding;
		private Binding streamedBindingCache;

		#endregion Fields

		internal TcpServiceHostFactory(Uri baseAddress, RemoteProfilingCredentials settings)
			: base(baseAddress, settings, null)
		{
		}

		#region Properties

		/// <summary>
		/// Built by CreateTcpBinding on first access and returned unchanged by later calls.
		/// </summary>
		public override Binding DefaultBinding
		{
			get
			{
				if (this.defaultBindingCache == null)
				{
					this.defaultBindingCache = this.CreateTcpBinding();
				}
				return this.defaultBindingCache;
			}
		}

		public override Binding CachedBinding
		{
			get { return this.cachedBinding; }
		}

		/// <summary>
		/// Starts from a fresh binding and drops message-level security down to transport only,
		/// because WCF streamed transfer cannot be combined with message security.
		/// MaxReceivedMessageSize is raised to long.MaxValue so large streamed responses are not
		/// rejected by the default size limit.
		/// </summary>
		public override Binding StreamedBinding
		{
			get
			{
				if (this.streamedBindingCache == null)
				{
					NetTcpBinding binding = this.CreateTcpBinding();
					if (binding.Security.Mode == SecurityMode.TransportWithMessageCredential)
					{
						binding.Security.Mode = SecurityMode.Transport;
						binding.Security.Message.ClientCredentialType = MessageCredentialType.None;
					}
					binding.TransferMode = TransferMode.StreamedResponse;
					binding.MaxReceivedMessageSize = long.MaxValue;
					this.streamedBindingCache = binding;
				}
				return this.streamedBindingCache;
			}
		}

		#endregion Properties

		#region Methods

		protected override ServiceHost CreateServiceHost<TService, TContract>(string address, Binding binding)
		{
			ServiceHost host = new ServiceHost(typeof(TService), new Uri[] { this.BaseAddress });
			this.AddEndpoint<TContract>(address, binding, host);
			return host;
		}

		protected override ServiceHost CreateServiceHostFromInstance<TContract>(object serviceInstance, string address, Binding binding)
		{
			ServiceHost host = new ServiceHost(serviceInstance, new Uri[] { this.BaseAddress });
			this.AddEndpoint<TContract>(address, binding, host);
			return host;
		}

		/// <summary>
		/// With user-name credentials, an address such as "Session" is published as
		/// "Session_Credentials", and the host is given the service certificate. With any other
		/// credential type, the plain address is used.
		/// </summary>
		protected override void AddEndpoint<TContract>(string address, Binding binding, ServiceHost host)
		{
			if (this.Credentials != null && this.Credentials.Type == RemoteCredentialsType.UserName)
			{
				host.AddServiceEndpoint(typeof(TContract), binding, address + "_Credentials");
				host.Credentials.ServiceCertificate.Certificate = CertificateProvider.GetServiceCertificate();
				host.Credentials.ClientCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.None;
				return;
			}
			host.AddServiceEndpoint(typeof(TContract), binding, address);
		}

		protected override ChannelFactory<TContract> CreateChannelFactory<TContract>(string address, BindingInfo.ChannelFactoryCreator<ChannelFactory<TContract>> createFactory)
		{
			ChannelFactory<TContract> factory;
			if (this.Credentials != null && this.Credentials.Type == RemoteCredentialsType.UserName)
			{
				EndpointAddress endpointAddress = new EndpointAddress(
					new Uri(this.BaseAddress, address + "_Credentials"),
					EndpointIdentity.CreateDnsIdentity("nmpcore"),
					new AddressHeader[0]);
				factory = createFactory(endpointAddress);
				factory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.None;

				string fullUserName = this.Credentials.UserName;
				string userName = fullUserName;
				string domain = ".";
				if (!string.IsNullOrEmpty(fullUserName))
				{
					string[] parts = fullUserName.Split(new char[] { '\\' });
					if (parts.Length == 2)
					{
						domain = parts[0];
						userName = parts[1];
					}
				}
				NetworkCredential credential = new NetworkCredential(userName, this.Credentials.Password, domain);
				factory.Credentials.UserName.UserName = fullUserName;
				factory.Credentials.UserName.Password = credential.Password;
			}
			else
			{
				EndpointAddress endpointAddress = new EndpointAddress(new Uri(this.BaseAddress, address), new AddressHeader[0]);
				factory = createFactory(endpointAddress);
			}

			if (this.EndpointBehaviors != null)
			{
				foreach (IEndpointBehavior behavior in this.EndpointBehaviors)
				{
					factory.Endpoint.Behaviors.Add(behavior);
				}
			}
			return factory;
		}

		/// <summary>
		/// ReceiveTimeout is set to its maximum so idle connections are not closed by the default
		/// receive timeout. With no credentials or type None, security is switched off, and Windows
		/// keeps NetTcpBinding's default security. UserName uses transport security with message
		/// credentials, AccessKey throws NotImplementedException, and any other type throws.
		/// </summary>
		private NetTcpBinding CreateTcpBinding()
		{
			NetTcpBinding binding = new NetTcpBinding();
			binding.ReceiveTimeout = TimeSpan.MaxValue;
			if (this.Credentials == null || this.Credentials.Type == RemoteCredentialsType.None)
			{
				binding.Security.Mode = SecurityMode.None;
			}
			else
			{
				switch (this.Credentials.Type)
				{
					case RemoteCredentialsType.Windows:
						break;
					case RemoteCredentialsType.UserName:
						binding.Security.Mode = SecurityMode.TransportWithMessageCredential;
						binding.Security.Transport.ClientCredentialType = TcpClientCredentialType.None;
						binding.Security.Message.ClientCredentialType = MessageCredentialType.UserName;
						break;
					case RemoteCredentialsType.AccessKey:
						throw new NotImplementedException("AccessKey credendtials not implemented.");
					default:
						throw new InvalidOperationException("Invalid credentials type.");
				}
			}
			return binding;
		}

		#endregion Methods
	}
}
