/*
 * Holds a project's real-time layout definitions and the name of the selected layout as a record
 * for XML, data-contract and binary serialization; SelectedLayout is a plain string, and the code
 * does not check it against the names in Layouts.
 */
namespace GaltaVan.NetMemProfiler.Core.Serialization.RealTime
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.Serialization;
    using System.Xml.Serialization;

    /// <summary>
    /// When serialized on its own, the XML root element is "RealTimeLayouts" rather than the class
    /// name, and each array entry is written as a "Layout" element.
    /// </summary>
    [XmlType(Namespace = "http://schemas.galtavan.se/memprofiler")]
    [XmlRoot(Namespace = "http://schemas.galtavan.se/memprofiler", ElementName = "RealTimeLayouts")]
    [DataContract(Namespace = "http://schemas.galtavan.se/memprofiler")]
    [Serializable]
    public class RealTimePresentationLayouts
    {
        /// <summary>
        /// Name of the currently selected layout
        /// </summary>
        [DataMember]
        public string? SelectedLayout { get; set; }

        /// <summary>
        /// Layout definitions
        /// </summary>
        [DataMember]
        [XmlArrayItem(ElementName = "Layout")]
        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification = "Serialization")]
        public RealTimePresentationLayout[]? Layouts { get; set; }
    }
}
