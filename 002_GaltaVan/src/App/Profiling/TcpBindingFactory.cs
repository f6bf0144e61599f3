/*
 * Supplies WCF NetTcpBinding instances for a service endpoint. create gives each binding an
 * unlimited receive timeout and chooses security from the remote endpoint's credentials.
 * GetTcpBinding and GetStreamingBinding build their bindings on the first call and return the
 * cached instance afterwards. The streaming binding also streams responses and lifts the
 * received-message size limit.
 */
using System;
using System.ServiceModel;

using System.IO;
using System.Net.Sockets;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

using GaltaVan;

namespace App.Profiling {
	using System.ServiceModel.Security;

	internal sealed class TcpBindingFactory : ServiceEndpointBase {
		internal TcpBindingFactory(Uri address, ServiceOptions options)
			: base(address, options, null) {
		}

		public override Binding GetTcpBinding() {
			if (pingBinding_ == null)
				pingBinding_ = create();

			return pingBinding_;
		}

		public override Binding GetDefaultBinding() {
			return destroyBinding_;
		}

		public override Binding GetStreamingBinding() {
			if (sessionBinding_ == null) {
				NetTcpBinding binding = create();

				// Only a binding using message credentials is switched to plain transport
				// security; a binding whose mode is None stays None.
				if (binding.Security.Mode == SecurityMode.TransportWithMessageCredential) {
					binding.Security.Mode = SecurityMode.Transport;
					binding.Security.Message.ClientCredentialType = MessageCredentialType.None;
				}

				binding.TransferMode = TransferMode.StreamedResponse;
				// long.MaxValue removes the default 65,536-byte cap, so streamed responses of any
				// length are accepted.
				binding.MaxReceivedMessageSize = long.MaxValue;

				sessionBinding_ = binding;
			}
			return sessionBinding_;
		}

		private NetTcpBinding create() {
			NetTcpBinding binding = new NetTcpBinding();
			binding.ReceiveTimeout = TimeSpan.MaxValue;
			// A null endpoint or one with no credentials gives an unsecured binding. A user name
			// and password moves the credential into the message over transport security. Access
			// keys and any unknown type throw.
			if (remoteEndpoint_ == null || remoteEndpoint_.Credentials == CredentialsType.None) {
				binding.Security.Mode = SecurityMode.None;
			} else {
				switch (remoteEndpoint_.Credentials) {
					case CredentialsType.None:
						// Nothing to do
						break;
					case CredentialsType.UserNameAndPassword:
						binding.Security.Mode = SecurityMode.TransportWithMessageCredential;
						binding.Security.Transport.ClientCredentialType = TcpClientCredentialType.None;
						binding.Security.Message.ClientCredentialType = MessageCredentialType.UserName;
						break;
					case CredentialsType.AccessKey:
						throw new NotImplementedException("AccessKey credendtials not implemented.");
					default:
						throw new InvalidOperationException("Invalid credentials type.");
				}
			}

			return binding;
		}

		private static readonly Log trace = LogFactory.Create("GaltaVan.Profiler.Remote.TcpBindingInfo");
	}
}
