namespace GaltaVan.NetMemProfiler.Core.Serialization
{
    using System;
    using System.Runtime.Serialization;
    using System.Xml.Serialization;

    /// <summary>
    /// User defined filters of a profiler project. No code reads or writes a filter yet, so the
    /// section holds no members.
    /// </summary>
    [Serializable]
    [DataContract( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    [XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    public class FilterDefinitions
    {
    }
}
