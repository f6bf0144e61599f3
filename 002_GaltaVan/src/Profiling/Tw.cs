/*
 * Builds WCF NetTcpBinding objects for a remote endpoint and registers service endpoints on a
 * ServiceHost, choosing security from the credentials held in Q. StandardBinding and
 * StreamingBinding each call CreateBinding on first read and keep the result in a field, so later
 * reads return the stored binding. The streaming variant turns message-credential security into
 * transport-only security and streams responses. AddEndpoint makes the same Q.j check as
 * CreateBinding, so Sw.b credentials get both a secured binding and a "_Credentials" address with
 * a service certificate.
 */
using GaltaVan.Profiler.Remote;
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Security.Cryptography.X509Certificates;
using GaltaVan.Diagnostics;
using System.ServiceModel.Security;
using System.ServiceModel.Security.Tokens;

namespace Profiling
{
    internal sealed partial class Tw : Sn
    {
        internal Tw(Uri address, SI credentials) : base(address, credentials, null)
        {
        }

        public override Binding StandardBinding
        {
            get
            {
                // The binding is built on first access and returned from the field afterwards.
                if ((this.standardBinding == null))
                {
                    this.standardBinding = this.CreateBinding();
                }

                return this.standardBinding;
            }
        }

        public override Binding FallbackBinding => this.B;

        public override Binding StreamingBinding
        {
            get
            {
                if ((this.streamingBinding == null))
                {
                    // This is a separate instance from the standard binding, so changing it here
                    // leaves StandardBinding untouched.
                    NetTcpBinding binding = this.CreateBinding();
                    // Only Sw.b credentials produce this mode. Streaming drops the user-name
                    // message credential and keeps transport security. A binding built with
                    // SecurityMode.None stays unsecured.
                    if ((binding.Security.Mode == SecurityMode.TransportWithMessageCredential))
                    {
                        binding.Security.Mode = SecurityMode.Transport;
                        binding.Security.Message.ClientCredentialType = MessageCredentialType.None;
                    }

                    // Requests stay buffered and only responses stream, so the size limit is
                    // raised from the 65536-byte default to allow responses of any length.
                    binding.TransferMode = TransferMode.StreamedResponse;
                    binding.MaxReceivedMessageSize = long.MaxValue;
                    this.streamingBinding = binding;
                }

                return this.streamingBinding;
            }
        }

        private void AddEndpoint<TContract>(string address, Binding binding, ServiceHost host)
        {
            // With Sw.b credentials, "_Credentials" is appended to the address, and the host
            // presents the certificate from Tf.v and validates client certificates by chain trust.
            // A null Q or any other kind uses the address unchanged.
            if (((this.Q != null) && (this.Q.j == Sw.b)))
            {
                host.AddServiceEndpoint(typeof(TContract), binding, (address + "_Credentials"));
                host.Credentials.ServiceCertificate.Certificate = Tf.v();
                host.Credentials.ClientCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.ChainTrust;
            }
            else
            {
                host.AddServiceEndpoint(typeof(TContract), binding, address);
            }
        }

        private NetTcpBinding CreateBinding()
        {
            var binding = new NetTcpBinding();
            // The maximum receive timeout stops an idle connection from being dropped on the
            // receiving side.
            binding.ReceiveTimeout = TimeSpan.MaxValue;

            // No credentials, or a kind equal to default(Sw), means the binding has no security.
            if ((this.Q == null) || (this.Q.j == default(Sw)))
            {
                binding.Security.Mode = SecurityMode.None;
            }
            else
            {
                switch (this.Q.j)
                {
                    // Sw.G keeps the NetTcpBinding default, which is Transport security.
                    case Sw.G:
                        break;
                    case Sw.b:
                        // The TCP transport carries no client credential, and the client
                        // authenticates with a user name inside the message.
                        binding.Security.Mode = SecurityMode.TransportWithMessageCredential;
                        binding.Security.Transport.ClientCredentialType = TcpClientCredentialType.None;
                        binding.Security.Message.ClientCredentialType = MessageCredentialType.UserName;
                        break;
                    case Sw.T:
                        // With these kinds, reading StandardBinding or StreamingBinding throws,
                        // because both call CreateBinding.
                        throw new System.NotImplementedException("AccessKey credendtials not implemented.");
                    default:
                        throw new System.InvalidOperationException("Invalid credentials type.");
                }
            }

            return binding;
        }

        /// <summary>
        /// bindingInfo is set once, when the type is first used, from II.C with the full name of
        /// the TcpBindingInfo type.
        /// </summary>
        static Tw()
        {
            bindingInfo = II.C("GaltaVan.Profiler.Remote.TcpBindingInfo");
        }
    }
}
