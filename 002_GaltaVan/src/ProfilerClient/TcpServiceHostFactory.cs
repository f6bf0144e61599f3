/*
 * Builds net.tcp bindings, service hosts and channel factories for the remote profiler connection,
 * choosing security from the credential info in Y. With CredentialKind.w, host endpoints and
 * client addresses both get the _Credentials suffix and use user name message credentials. Both
 * sides therefore need the same credential kind to reach each other. The regular and streamed
 * bindings are built on first request and cached.
 */
namespace ProfilerClient
{
    using GaltaVan;
    using GaltaVan.Profiler.Remote;
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
	using System.ServiceModel.Description;

    internal sealed partial class TcpServiceHostFactory : global::ServiceHostBase
    {
		internal TcpServiceHostFactory(Uri baseAddress, oY credsInfo) : base(baseAddress, credsInfo, null)
		{
		}

		[System.Runtime.CompilerServices.SpecialName]
		public override Binding GetBinding()
		{
			// Built once and reused, so a later change to Y does not affect a binding already
			// cached in a.
			if (a == null)
			{
				a = CreateTcpBinding();
			}
			return a;
		}

		[System.Runtime.CompilerServices.SpecialName]
		public override Binding GetAnonymousBinding()
		{
			return r;
		}

		[System.Runtime.CompilerServices.SpecialName]
		public override Binding GetStreamedBinding()
		{
			// The streamed binding starts from the regular one. If that uses
			// TransportWithMessageCredential, it is switched to Transport with no message
			// credential. Responses are then streamed and the receive size limit is raised to
			// long.MaxValue. The result is cached separately in X.
			if (X == null)
			{
				NetTcpBinding binding = CreateTcpBinding();
				if (binding.Security.Mode == SecurityMode.TransportWithMessageCredential)
				{
					binding.Security.Mode = SecurityMode.Transport;
					binding.Security.Message.ClientCredentialType = MessageCredentialType.None;
				}
				binding.TransferMode = TransferMode.StreamedResponse;
				binding.MaxReceivedMessageSize = long.MaxValue;
				X = binding;
			}
			return X;
		}

		protected override ServiceHost CreateServiceHost<S, M>(string address, Binding binding)
        {
            // The host is created for service type S at base address p and exposes contract M. The
            // variant below hosts the existing object s instead of a type.
            ServiceHost host = new ServiceHost(typeof(S), new Uri[] { base.p });
            this.AddEndpoint<M>(address, binding, host);
            return host;
        }

		protected override ServiceHost CreateServiceHostFor<f>(object s, string address, Binding binding)
		{
			ServiceHost host = new ServiceHost(s, new Uri[] { base.p });
			this.AddEndpoint<f>(address, binding, host);
            return host;
        }
        
        private void AddEndpoint<H>(string address, Binding binding, ServiceHost host)
        {
            // With CredentialKind.w, the address gets the _Credentials suffix and the host is
            // given the certificate from CertificateProvider.f. Every other kind registers the
            // plain address.
            if ((this.Y != null) && (this.Y.Y == CredentialKind.w))
            {
                host.AddServiceEndpoint(typeof(H), binding, address + "_Credentials");
                host.Credentials.ServiceCertificate.Certificate = CertificateProvider.f();
                host.Credentials.ClientCertificate.Authentication.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.None;
            }
            else
            {
                host.AddServiceEndpoint(typeof(H), binding, address);
            }
        }

        protected override ChannelFactory<X> CreateChannelFactory<X>(string address, FV<ChannelFactory<X>> func)
        {
            ChannelFactory<X> factory;
            if ((this.Y != null) && (this.Y.Y == CredentialKind.w))
            {
                // The client address uses the same _Credentials suffix that AddEndpoint gives the
                // host, and it carries the DNS identity set here as the expected service identity.
                EndpointAddress endpoint = new EndpointAddress(new Uri(base.p, address + "_Credentials"), EndpointIdentity.CreateDnsIdentity("nmpcore"), new AddressHeader[0]);
                factory = func(endpoint);
                factory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.None;
                string s = this.Y.p;
                string str2 = s;
                string domain = ".";
                if (!string.IsNullOrEmpty(s))
                {
                    string[] strArray = s.Split(new char[] { '\\' });
                    if (strArray.Length == 2)
                    {
                        domain = strArray[0];
                        str2 = strArray[1];
                    }
                }
                System.Net.NetworkCredential credential = new System.Net.NetworkCredential(str2, this.Y.r, domain);
                factory.Credentials.UserName.UserName = s;
                factory.Credentials.UserName.Password = credential.Password;
            }
            else
            {
                EndpointAddress address3 = new EndpointAddress(new Uri(base.p, address), new AddressHeader[0]);
                factory = func(address3);
            }
            // Every endpoint behavior in base.a is added to each factory, in list order.
            if (base.a != null)
            {
                foreach (IEndpointBehavior behavior in base.a)
                {
                    factory.Endpoint.Behaviors.Add(behavior);
                }
            }
            return factory;
        }

		static TcpServiceHostFactory()
		{
			p = TypeRegistry.U("GaltaVan.Profiler.Remote.TcpBindingInfo");
		}

		private NetTcpBinding CreateTcpBinding()
		{
			NetTcpBinding binding = new NetTcpBinding();
			// An unlimited receive timeout keeps an idle connection from being closed for
			// inactivity.
			binding.ReceiveTimeout = TimeSpan.MaxValue;
			// No credential info, or kind j, gives a binding with no security. Kind w uses
			// transport security with no client credential plus user name message credentials. U
			// throws NotImplementedException, and any other kind throws InvalidOperationException.
			if ((this.Y == null) || (this.Y.Y == CredentialKind.j))
			{
				binding.Security.Mode = SecurityMode.None;
				return binding;
			}
			switch (this.Y.Y)
			{
				case CredentialKind.j:
					break;

				case CredentialKind.w:
					binding.Security.Mode = SecurityMode.TransportWithMessageCredential;
					binding.Security.Transport.ClientCredentialType = TcpClientCredentialType.None;
					binding.Security.Message.ClientCredentialType = MessageCredentialType.UserName;
					break;

				case CredentialKind.U:
					throw new NotImplementedException("AccessKey credendtials not implemented.");

				default:
					throw new InvalidOperationException("Invalid credentials type.");
			}

			return binding;
		}
	}
}
