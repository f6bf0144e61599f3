namespace GaltaVan.NetMemProfiler.Core.Serialization
{
    using System;
    using System.ComponentModel;
    using System.Xml.Serialization;

    /// <summary>
    /// Session Properties.
    /// </summary>
    [Serializable]
    [XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    public class SessionProperties
    {
        /// <summary>
        /// Indicates if the events tracked by the dispose tracker functionality
        /// are included in the file.
        /// </summary>
        [DefaultValue( false )]
        public bool DisposeTrackerEnabled { get; set; }

        /// <summary>
        /// Indicates if real-time data was collected when
        /// the file was created.
        /// </summary>
        [DefaultValue( false )]
        public bool RealTimeCollected { get; set; }

        /// <summary>
        /// Indicates if the heap utiliziation tracker functionality was 
        /// enabled 
        /// </summary>
        [DefaultValue( false )]
        public bool HeapUtilizationTrackerEnabled { get; set; }

        /// <summary>
        /// Indicates if the snapshot data includes data collected
        /// by the resource tracker functionality.
        /// </summary>
        [DefaultValue( false )]
        public bool ResourceTrackerEnabled { get; set; }

        /// <summary>
        /// Indicates if the AppDomain and thread tracking were enabled.
        /// </summary>
        [DefaultValue( false )]
        public bool AppDomainsTracked { get; set; }

        /// <summary>
        /// Indicates if the AppDomain and thread tracking were enabled.
        /// </summary>
        [DefaultValue( false )]
        public bool ThreadsTracked { get; set; }

        /// <summary>
        /// Indicates if the profiled process was attached at runtime.
        /// </summary>
        [DefaultValue( false )]
        public bool IsAttached { get; set; }

        /// <summary>
        /// Indicates if the profiled process was a 64-bit process.
        /// </summary>
        [DefaultValue( false )]
        public bool Is64Bit { get; set; }


        /// <summary>
        /// Indicates the level of instance tracking that were enabled
        /// when the file was saved.
        /// </summary>
        [DefaultValue( InstanceTracking.Full )]
        public InstanceTracking InstanceTracking { get; set; }

        /// <summary>
        /// Indicates if call stacks tracking was enabled when the
        /// file was saved.
        /// </summary>
        [DefaultValue( false )]
        public bool CallStacksEnabled { get; set; }

        /// <summary>
        /// Absolute path of the project file related to
        /// the profiled process.
        /// </summary>
        [DefaultValue( "" )]
        public string? AbsoluteProjectPath { get; set; }

        /// <summary>
        /// Relative path of the project file related to
        /// the profiled process.
        /// </summary>
        [DefaultValue( "" )]
        public string? RelativeProjectPath { get; set; }
    }
}
