namespace GaltaVan.NetMemProfiler.Core.Serialization
{
    using System;
    using System.Xml.Serialization;

    /// <summary>
    /// Base class for <see cref="NativeModule"/> and <see cref="ManagedModule"/>.
    /// </summary>
    [Serializable]
    [XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    [XmlInclude( typeof( ManagedModule ) )]
    [XmlInclude( typeof( NativeModule ) )]
    public class ModuleBase
    {
        /// <summary>
        /// XmlSerializer writes the public properties, not these private fields. Serializers that
        /// rely on [Serializable] store fields by name, so renaming the fields changes that stored
        /// form.
        /// </summary>
        private string? nameField;
        private uint idField;

        /// <summary>
        /// The file name of the module. For managed assemblies this is only 
        /// guaranteed to be the filename of the first module in the assembly.
        /// </summary>
        public string? Name
        {
            get
            {
                return nameField;
            }
            set
            {
                this.nameField = value;
            }
        }

        /// <summary>
        /// Internal identifier of the module.
        /// </summary>
        [XmlAttribute]
        public uint Id
        {
            // Id is written as an attribute on the module element, and zero is still emitted.
            get
            {
                return idField;
            }
            set
            {
                this.idField = value;
            }
        }
    }
}
