/*
 * These classes are plain data holders for a real-time layout, meant to be written and read with
 * both XmlSerializer and DataContractSerializer, so each type has a namespace attribute for each
 * serializer. A layout root holds source items, category settings, presentation settings and graph
 * settings. Category settings hold polymorphic item settings, which are either single series or
 * groups of series. No type has logic beyond constructor defaults, so the rules that matter are
 * the ones the serializer attributes set on how each property appears in the stored form.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace GaltaVan.NetMemProfiler.Core.Serialization.RealTime
{
    /// <summary>
    /// Root of a saved real-time layout. The XML type namespace and the data-contract namespace
    /// must stay equal to the project's (ProfilerProject) and unchanged, or layouts saved earlier
    /// no longer bind on load.
    /// </summary>
    [XmlTypeAttribute(Namespace = "http://schemas.galtavan.se/memprofiler")]
    [Serializable]
    [DataContractAttribute(Namespace = "http://schemas.galtavan.se/memprofiler")]
    public class RealTimePresentationLayout
    {
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create the object before it
        /// fills in the elements it reads.
        /// </summary>
        public RealTimePresentationLayout()
        {
            // This must stay in step with the DefaultValue(true) below. XmlSerializer leaves out a
            // value equal to its DefaultValue when writing, and then on reading the property keeps
            // whatever the constructor set. If the two differed, a saved true would come back as
            // false.
            this.SourcesExpanded = true;
        }

        [DataMember]
        public string Name { get; set; }

        [DefaultValue(true)]
        [DataMember]
        public bool SourcesExpanded { get; set; }

        [DataMember]
        public bool SettingsExpanded { get; set; }

        /// <summary>
        /// XmlArrayItem names each array entry element "Source" inside a wrapper element named
        /// after the property.
        /// </summary>
        [DataMember]
        [XmlArrayItem("Source")]
        public RealTimeSourceItem[] Sources { get; set; }

        [DataMember]
        [XmlArrayItem("Category")]
        public RealTimeSeriesCategorySettings[] Categories { get; set; }

        [DataMember]
        public RealTimePresentationSettings Settings { get; set; }

        [DataMember]
        public RealTimeGraphSettings GraphSettings { get; set; }
    }

    [XmlTypeAttribute(Namespace = "http://schemas.galtavan.se/memprofiler")]
    [Serializable]
    [DataContractAttribute(Namespace = "http://schemas.galtavan.se/memprofiler")]
    public class RealTimeSourceItem
    {
        /// <summary>
        /// Sets IsPrimary to true for the same reason as in the layout constructor: it must match
        /// DefaultValue(true), or a primary source that was left out of the XML on save would load
        /// as non-primary.
        /// </summary>
        public RealTimeSourceItem()
        {
            this.IsPrimary = true;
        }
        [DataMember]
        public bool IsIncluded { get; set; }

        [DefaultValue(true)]
        [DataMember]
        public bool IsPrimary { get; set; }

        [DataMember]
        public RealTimeSourceReference SourceReference { get; set; }

        /// <summary>
        /// With DefaultValue(null), XmlSerializer writes no element when the value is null, and a
        /// missing element reads back as null.
        /// </summary>
        [DefaultValue(null)]
        [DataMember]
        public TimeOffsetInfo OriginTime { get; set; }

        [DefaultValue(null)]
        [DataMember]
        public TimeOffsetInfo EndTime { get; set; }
    }

    [XmlTypeAttribute(Namespace = "http://schemas.galtavan.se/memprofiler")]
    [Serializable]
    [DataContractAttribute(Namespace = "http://schemas.galtavan.se/memprofiler")]
    public class RealTimeSeriesCategorySettings
    {
        public RealTimeSeriesCategorySettings()
        {
        }

        [DataMember]
        public string FactoryId { get; set; }

        [DataMember]
        public string CategoryKey { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public bool IsExpanded { get; set; }

        /// <summary>
        /// The element name of each entry decides the concrete type on read: "Series" creates
        /// RealTimeSeriesSettings and "Group" creates RealTimeGroupSettings. Renaming either one
        /// stops saved entries with the old name from binding to that type.
        /// </summary>
        [DataMember]
        [XmlArrayItem("Series", typeof(Series.RealTimeSeriesSettings))]
        [XmlArrayItem("Group", typeof(Series.RealTimeGroupSettings))]
        public Series.RealTimeItemSettings[] Items { get; set; }
    }

    [XmlTypeAttribute(Namespace = "http://schemas.galtavan.se/memprofiler")]
    [Serializable]
    [DataContractAttribute(Namespace = "http://schemas.galtavan.se/memprofiler")]
    public class RealTimeSourceReference
    {
        public RealTimeSourceReference()
        {
        }

        [DataMember]
        public SessionReference Session { get; set; }

        [DataMember]
        public SessionExecutionContextFilterDefinition Filter { get; set; }
    }

    [XmlTypeAttribute(Namespace = "http://schemas.galtavan.se/memprofiler")]
    [Serializable]
    [DataContractAttribute(Namespace = "http://schemas.galtavan.se/memprofiler")]
    public class TimeOffsetInfo
    {
        public TimeOffsetInfo()
        {
        }

        [DataMember]
        public string Category { get; set; }

        [DataMember]
        public string Text { get; set; }

        [DataMember]
        public int TextIndex { get; set; }

        [DataMember]
        public int CategoryIndex { get; set; }
    }

    [XmlTypeAttribute(Namespace = "http://schemas.galtavan.se/memprofiler")]
    [Serializable]
    [DataContractAttribute(Namespace = "http://schemas.galtavan.se/memprofiler")]
    public class SessionExecutionContextFilterDefinition
    {
        public SessionExecutionContextFilterDefinition()
        {
        }

        /// <summary>
        /// XmlElement without an array wrapper writes each filter as its own repeated
        /// "ProcessFilter" element directly inside the parent element.
        /// </summary>
        [DataMember]
        [XmlElement(ElementName = "ProcessFilter")]
        public ProcessExecutionContextFilterDefinition[] ProcessFilters { get; set; }
    }

    [XmlTypeAttribute(Namespace = "http://schemas.galtavan.se/memprofiler")]
    [Serializable]
    [DataContractAttribute(Namespace = "http://schemas.galtavan.se/memprofiler")]
    public class ProcessExecutionContextFilterDefinition
    {
        public ProcessExecutionContextFilterDefinition()
        {
        }

        /// <summary>
        /// XmlAttribute stores the process id as an attribute of the ProcessFilter element. The
        /// three unsigned ids that follow are stored as child elements.
        /// </summary>
        [DataMember]
        [XmlAttribute]
        public int ProcessId { get; set; }

        [DataMember]
        public uint RuntimeId { get; set; }

        [DataMember]
        public uint AppDomainId { get; set; }

        [DataMember]
        public uint ThreadId { get; set; }
    }

    [XmlTypeAttribute(Namespace = "http://schemas.galtavan.se/memprofiler")]
    [Serializable]
    [DataContractAttribute(Namespace = "http://schemas.galtavan.se/memprofiler")]
    public class RealTimePresentationSettings
    {
        public RealTimePresentationSettings()
        {
        }

        /// <summary>
        /// When this is null, the element is left out of the XML.
        /// </summary>
        [DataMember]
        [DefaultValue(null)]
        public Series.AccumulationSettings AccumulationSettings { get; set; }

        [DataMember]
        public bool UseEndTimes { get; set; }
    }

    [XmlTypeAttribute(Namespace = "http://schemas.galtavan.se/memprofiler")]
    [Serializable]
    [DataContractAttribute(Namespace = "http://schemas.galtavan.se/memprofiler")]
    public class RealTimeGraphSettings
    {
        public RealTimeGraphSettings()
        {
        }

        [DataMember]
        public bool ShowRecentDataGraph { get; set; }

        [DataMember]
        public bool IncludeZero { get; set; }

        [DataMember]
        public bool TimeMarkerVisible { get; set; }

        [DataMember]
        public double RecentDataLength { get; set; }

        [DataMember]
        public bool UseSeparateRecentDataAxis { get; set; }

        [DataMember]
        public AxisAutoscale Autoscale { get; set; }

        [DataMember]
        public double RecentGraphRelativeSize { get; set; }
    }
}

namespace GaltaVan.NetMemProfiler.Core.Serialization.RealTime.Series
{
    /// <summary>
    /// KnownType lets DataContractSerializer accept the two derived types wherever this base type
    /// is declared, such as the Items arrays. Without it, a derived instance would fail to
    /// serialize.
    /// </summary>
    [XmlTypeAttribute(Namespace = "http://schemas.galtavan.se/memprofiler")]
    [Serializable]
    [DataContractAttribute(Namespace = "http://schemas.galtavan.se/memprofiler")]
    [KnownType(typeof(RealTimeSeriesSettings))]
    [KnownType(typeof(Series.RealTimeGroupSettings))]
    public class RealTimeItemSettings
    {
        public RealTimeItemSettings()
        {
        }

        [DataMember]
        public string FactoryId { get; set; }

        [DataMember]
        public string SeriesKey { get; set; }

        [DefaultValue(null)]
        [DataMember]
        public string Color { get; set; }

        /// <summary>
        /// The nullable members with DefaultValue(null) stay out of the XML until they are set, so
        /// null here means no value was stored, as opposed to 0 or the first enum member.
        /// </summary>
        [DefaultValue(null)]
        [DataMember]
        public int? ColorIndex { get; set; }

        [DefaultValue(null)]
        [DataMember]
        public SeriesPresentationType? PresentationType { get; set; }

        [DefaultValue(null)]
        [DataMember]
        public ValueSeriesPresentationStyle? ValueSeriesPresentationStyle { get; set; }

        [DefaultValue(null)]
        [DataMember]
        public int? AxisOrder { get; set; }

        /// <summary>
        /// The initializer sets true, but there is no DefaultValue attribute, so XmlSerializer
        /// always writes this value. A layout saved without it still reads back as true, because
        /// the initializer has already run when the element is missing.
        /// </summary>
        [DataMember]
        public bool HideIfMatchingSeriesAvailable { get; set; } = true;

        /// <summary>
        /// OverrideAccumulationSettings is false unless set and is then left out of the XML. The
        /// AccumulationSettings below it is a separate nullable member.
        /// </summary>
        [DefaultValue(false)]
        [DataMember]
        public bool OverrideAccumulationSettings { get; set; }

        [DefaultValue(null)]
        [DataMember]
        public AccumulationSettings AccumulationSettings { get; set; }

        [DefaultValue(null)]
        [DataMember]
        public string DisplayFormat { get; set; }
    }

    [XmlTypeAttribute(Namespace = "http://schemas.galtavan.se/memprofiler")]
    [Serializable]
    [DataContractAttribute(Namespace = "http://schemas.galtavan.se/memprofiler")]
    public class RealTimeSeriesSettings
        : RealTimeItemSettings
    {
        public RealTimeSeriesSettings()
        {
        }

        /// <summary>
        /// A nullable bool keeps three states for the series: unset (null, left out of the XML),
        /// explicitly included and explicitly excluded.
        /// </summary>
        [DefaultValue(null)]
        [DataMember]
        public bool? IsIncluded { get; set; }

    }

    /// <summary>
    /// A pair of factory id and item key. Groups use it to list deleted series.
    /// </summary>
    [XmlTypeAttribute(Namespace = "http://schemas.galtavan.se/memprofiler")]
    [Serializable]
    [DataContractAttribute(Namespace = "http://schemas.galtavan.se/memprofiler")]
    public class FullRealTimeItemKey
    {
        public FullRealTimeItemKey()
        {
        }

        [DataMember]
        public string FactoryId { get; set; }

        [DataMember]
        public string ItemKey { get; set; }
    }


    [XmlTypeAttribute(Namespace = "http://schemas.galtavan.se/memprofiler")]
    [Serializable]
    [DataContractAttribute(Namespace = "http://schemas.galtavan.se/memprofiler")]
    public class RealTimeGroupSettings
        : RealTimeItemSettings
    {
        public RealTimeGroupSettings()
        {
        }

        /// <summary>
        /// XmlElement writes each contained series as a repeated "Series" element directly inside
        /// the group element, with no wrapper element.
        /// </summary>
        [DataMember]
        [XmlElement(ElementName = "Series")]
        public RealTimeSeriesSettings[] Series { get; set; }

        [DataMember]
        public RealTimeSeriesSettings DefaultSeries { get; set; }

        /// <summary>
        /// When this is null, the element is left out. Otherwise each entry is written as an array
        /// item.
        /// </summary>
        [DataMember]
        [DefaultValue(null)]
        public FullRealTimeItemKey[] DeletedSeries { get; set; }

        [DataMember]
        public bool IncludeAllSeries { get; set; }

        [DataMember]
        public bool IsExpanded { get; set; }
    }

    [XmlTypeAttribute(Namespace = "http://schemas.galtavan.se/memprofiler")]
    [Serializable]
    [DataContractAttribute(Namespace = "http://schemas.galtavan.se/memprofiler")]
    public class RealTimeCategorySettings
    {
        public RealTimeCategorySettings()
        {
        }

        /// <summary>
        /// XmlElement flattens the array, so each entry is written as a repeated element named
        /// "Items" directly inside the parent element.
        /// </summary>
        [DataMember]
        [XmlElement(ElementName = "Items")]
        public RealTimeItemSettings[] Items { get; set; }

        [DataMember]
        public bool IsExpanded { get; set; }
    }

    [XmlTypeAttribute(Namespace = "http://schemas.galtavan.se/memprofiler")]
    [Serializable]
    [DataContractAttribute(Namespace = "http://schemas.galtavan.se/memprofiler")]
    public class AccumulationSettings
    {
        public AccumulationSettings()
        {
        }

        /// <summary>
        /// All three values are plain doubles with no attribute setting a range or unit. A new
        /// instance starts them at 0.
        /// </summary>
        [DataMember]
        public double AveragingWindow { get; set; }

        [DataMember]
        public double AccumulationInterval { get; set; }

        [DataMember]
        public double RecentDataAccumulationInterval { get; set; }

    }
}
