using GaltaVan.NetMemProfiler.Core.Serialization;
using GaltaVan.Profiler.Remote;
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace GaltaVan.Profiler.Remote.Services
{
    /// <summary>
    /// One stream's contents. Id and key travel as headers, since a streamed body holds only the
    /// Stream member.
    /// </summary>
    [MessageContract]
    public class SessionStreamData
    {
        public SessionStreamData()
        {
        }

        [MessageHeader]
        public Guid StreamId { get; set; }

        [MessageHeader]
        public string AreaKey { get; set; }

        /// <summary>
        /// The stream or file to be returned. 
        /// Must have its position set to where reading is to begin.
        /// </summary>
        [MessageBodyMember]
        public Stream Stream { get; set; }
    }
}
