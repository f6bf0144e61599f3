namespace GaltaVan.NetMemProfiler.Core.Serialization
{
    using System;
    using System.Xml.Serialization;

    /// <summary>
    /// Describes a managed module (i.e. a .NET assembly).
    /// </summary>
    [Serializable]
    [XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    public class ManagedModule : ModuleBase
    {
        /// <summary>
        /// These members are written as child elements after the inherited Name, because
        /// XmlSerializer emits base class members first. A null ScopeName produces no element.
        /// </summary>
        private string? scopeNameField;
        private uint assemblyIdField;

        /// <summary>
        /// Gets or sets the scope name of the module.
        /// </summary>
        public string? ScopeName
        {
            get
            {
                return scopeNameField;
            }
            set
            {
                this.scopeNameField = value;
            }
        }

        /// <summary>
        /// Gets or sets the internal id of the assembly.
        /// </summary>
        public uint AssemblyId
        {
            get
            {
                return assemblyIdField;
            }
            set
            {
                this.assemblyIdField = value;
            }
        }
    }
}
