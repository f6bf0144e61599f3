/*
 * Bundles what the remote server needs to create a session (settings, real-time layouts, data
 * collection rules and process start infos) and marks it for serialization as a data contract.
 */
using System.Runtime.Serialization;

namespace GaltaVan.Profiler.Remote.Services
{
    using NetMemProfiler.Core.Serialization;
    using NetMemProfiler.Core.Serialization.RealTime;

    /// <summary>
    /// The parameters passed to the remote server
    /// </summary>
    [DataContract(Namespace = "http://schemas.galtavan.se/memprofiler")]
    public class RemoteSessionCreateParams
    {
        /// <summary>
        /// These fields are internal, but the data contract serializer still serializes them
        /// because they carry DataMember.
        /// </summary>
        [DataMember]
        internal SessionSettings SessionSettings;

        [DataMember]
        internal RealTimePresentationLayouts RealTimeLayouts;

        [DataMember]
        internal InstanceDataCollectionRulesCollection DataCollectionRules;

        [DataMember]
        internal ProfileProcessStartInfo[] StartInfos;

        public RemoteSessionCreateParams()
        {
        }
    }
}
