/*
 * Describes a module by its name and an optional owning AssemblyRef. An instance is either read
 * back from metadata, with the assembly id looked up through a TypeResolver, or created fresh with
 * an id taken from a static counter. SerializeFields writes the base fields, the name and the
 * assembly id in the same order the reading constructor consumes them.
 */
using System;
using System.IO;

namespace App.Analysis
{
    /// <summary>
    /// Represents a module.
    /// </summary>
    public class ModuleRecord : ModuleBase
    {
        private string name;
        private AssemblyRef asm;
        private static uint lastModuleId;

        internal ModuleRecord( MetadataReader data, TypeResolver provider)
            : base(data)
        {
            this.name = data.f();
            uint asmId = data.M();
            // An id of 0 means no assembly and leaves asm null; a nonzero id for which provider.C
            // returns null aborts reading with an IOException.
            if (asmId != 0)
            {
                this.asm = provider.C(asmId);
                if (this.asm == null)
                {
                    throw new IOException("Assembly not found.");
                }
            }
        }

        internal ModuleRecord( string name)
        {
            // The pre-increment makes the first id 1, and each later one is larger by one.
            uint id = ++lastModuleId;
            base.g( id, name );
            this.name = name;
        }

        /// <summary>
        /// Gets the module name.
        /// </summary>
        public string Name
        {
            get
            {
                return this.name;
            }
        }

        /// <summary>
        /// Gets the containing assembly.
        /// </summary>
        public AssemblyRef Assembly
        {
            get
            {
                return this.asm;
            }
        }

        internal void SetAssembly( AssemblyRef assembly)
        {
            // AssemblyRef does not override Equals, so this compares references: setting the same
            // instance again is allowed, but a different one throws.
            if( this.asm != null && !this.asm.Equals( assembly ))
            {
                throw new InvalidOperationException( "Cannot reassign an Assembly to a Module.");
            }

            this.asm = assembly;
        }

        internal override void SerializeFields( BinaryWriter writer)
        {
            base.SerializeFields(writer);
            writer.Write( this.name );
            // Writes 0 when there is no assembly, which the reading constructor maps back to a
            // null asm.
            writer.Write( this.asm != null ? this.asm.GetAssemblyId() : (uint)0 );
        }
    }
}
