using System;

namespace Caching.Storage
{
    /// <summary>
    ///     <para>
    ///         Contains the name of a module and the assembly it belongs to.
    ///     </para>
    /// </summary>
    public class ModuleRecord : MetadataRecord
    {
        /// <summary>
        /// Stays null until a constructor sets it; Write always emits it.
        /// </summary>
        private string name;

        private AssemblyRecord assembly;
        private static uint    lastId;

        /// <summary>
        /// Reads the name, then an assembly id where zero means no owner; a nonzero id the resolver
        /// cannot find fails the read.
        /// </summary>
        internal ModuleRecord(MetadataReader input, MetadataResolver resolver)
            : base(input)
        {
            this.name = input.ReadString();
            uint assemblyId = input.ReadUInt32();
            if(assemblyId != 0u)
            {
                this.assembly = resolver.FindAssembly(assemblyId);
                if(this.assembly == null)
                    throw new System.IO.IOException("Assembly not found.");
            }
        }

        internal ModuleRecord(string name)
        {
            // Ids come from a static counter shared by all instances and are not synchronized, so
            // concurrent construction can hand out duplicates.
            uint id = ModuleRecord.lastId = ModuleRecord.lastId + 1u;
            this.Initialize(id, name);
            this.name = name;
        }

        /// <summary>Gets the name.</summary>
        public string Name
        {
            get
            {
                return this.name;
            }
        }

        /// <summary>Gets the assembly this record belongs to.</summary>
        /// <value>The assembly, or <see langword="null" /> if none has been assigned.</value>
        public AssemblyRecord Assembly
        {
            get
            {
                return this.assembly;
            }
        }

        /// <summary>
        /// The assembly may be set once; setting the same instance again is allowed, a different
        /// one throws.
        /// </summary>
        internal void SetAssembly(AssemblyRecord assembly)
        {
            if(this.assembly != null && this.assembly != assembly)
                throw new System.InvalidOperationException("Cannot reassign an Assembly to a Module.");
            else
                this.assembly = assembly;
        }

        internal override void Write(System.IO.BinaryWriter output)
        {
            base.Write(output);
            output.Write(this.name);
            // Zero marks a module with no assembly, matching how the reading constructor treats a
            // zero id.
            output.Write((uint)(this.assembly != null ? this.assembly.GetId() : 0));
        }
    }
}
