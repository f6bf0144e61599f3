/*
 * Supplies WCF NetTcpBinding variants for a remote endpoint, building each one once from F() and
 * caching it.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace D
{
    internal sealed class WX : hz
    {
        static WX()
        {
            aot = vE.l( "GaltaVan.Profiler.Remote.TcpBindingInfo" );
        }

        internal WX( Uri endpoint, CE settings )
            : base( endpoint, settings, null )
        {
        }

        public override Binding HV()
        {
            if( this.aou == null )
                this.aou = this.F();
            return this.aou;
        }

        public override Binding He()
        {
            return i;
        }

        /// <summary>
        /// The streamed variant downgrades message credentials to plain transport security, streams
        /// responses, and raises the receive limit to long.MaxValue.
        /// </summary>
        public override Binding HQ()
        {
            if (this.B == null)
            {
                NetTcpBinding binding = this.F();
                if (binding.Security.Mode == SecurityMode.TransportWithMessageCredential)
                {
                    binding.Security.Mode = SecurityMode.Transport;
                    binding.Security.Message.ClientCredentialType = MessageCredentialType.None;
                }
                binding.TransferMode = TransferMode.StreamedResponse;
                binding.MaxReceivedMessageSize = long.MaxValue;
                this.B = binding;
            }
            return this.B;
        }
    }
}
