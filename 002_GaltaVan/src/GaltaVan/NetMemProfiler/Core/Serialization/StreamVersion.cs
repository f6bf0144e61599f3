namespace GaltaVan.NetMemProfiler.Core.Serialization
{
    using System;

    /// <summary>
    /// Stream versions.
    /// </summary>
    [Serializable]
    public class StreamVersion
    {
        /// <summary>
        /// Name of stream
        /// </summary>
        public string? StreamName;

        /// <summary>
        /// Version of the stream.
        /// </summary>
        public int Version;
    }
}
