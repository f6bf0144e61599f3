namespace GaltaVan.NetMemProfiler.Core.Serialization
{
    using System;
    using System.Xml.Serialization;

    /// <summary>
    /// Describes a native module loaded into a profiled process.
    /// </summary>
    [Serializable]
    [XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    public class NativeModule : ModuleBase
    {
    }
}
