using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace App.Remoting.Tcp
{
	internal sealed class TcpHostFactory : RelayServer
	{
		#region Construction and Destruction

		static TcpHostFactory()
		{
			// The static constructor resolves this type by name once, before the class is first
			// used, and keeps it in the shared static field.
			s_BindingType = TypeLoader.Lookup("GaltaVan.Profiler.Remote.TcpBindingInfo");
		}

		internal TcpHostFactory(Uri uri, EndpointOptions options)
			: base(uri, options, null)
		{
		}
		#endregion

		public override Binding GetDefaultBinding()
		{
			// The binding is built on first call and cached, so later calls return the same
			// instance.
			if ( m_DuplexBinding == null )
			{
				m_DuplexBinding = CreateNetTcpBinding();
			}

			return m_DuplexBinding;
		}

		/// <summary>
		/// Gets the Tcp <see cref="Binding"/>.
		/// </summary>
		public override Binding GetBaseBinding()
		{
			return m_TcpBinding;
		}


		/// <summary>
		/// Gets the streamed <see cref="Binding"/>.
		/// </summary>
		public override Binding GetStreamedBinding()
		{
			if ( m_HttpBinding == null )
			{
				NetTcpBinding binding = CreateNetTcpBinding();

				// Streamed transfer cannot carry message-level credentials, so that mode is
				// downgraded to transport security; other modes are left as created.
				if ( binding.Security.Mode == SecurityMode.TransportWithMessageCredential )
				{
					binding.Security.Mode = SecurityMode.Transport;
					binding.Security.Message.ClientCredentialType = MessageCredentialType.None;
				}

				// Only responses stream; requests stay buffered. The maximum size lifts the cap so
				// large streamed responses are not rejected.
				binding.TransferMode = TransferMode.StreamedResponse;
				binding.MaxReceivedMessageSize = long.MaxValue;
				m_HttpBinding = binding;
			}
			return m_HttpBinding;
		}

		protected override ServiceHost CreateTypedHost<TContract, TCallbackContract>(string addressLeaf, Binding binding)
		{
			// WCF creates service objects of this type itself, all under the shared base address.
			ServiceHost host = new ServiceHost(typeof (TContract), new Uri[] {m_BaseUri});
			InitializeServiceHost<TCallbackContract>(addressLeaf, binding, host);

			return host;
		}

		protected override ServiceHost CreateInstanceHost<TCallbackContract>(object singletonInstance,
			string addressLeaf, Binding binding)
		{
			// WCF serves every call with this one supplied object.
			ServiceHost host = new ServiceHost(singletonInstance, new Uri[] {m_BaseUri});
			InitializeServiceHost<TCallbackContract>(addressLeaf, binding, host);

			return host;
		}
	}
}
