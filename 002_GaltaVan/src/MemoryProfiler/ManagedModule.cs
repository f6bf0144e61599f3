/*
 * Describes a module by its file name and an optional assembly. A module is either read from a
 * stream, with its assembly resolved by id through the given lookup, or created from a file name
 * and a number taken from a static counter.
 */
namespace MemoryProfiler {
    using System;
    using System.IO;

    /// A Reference to a module.
    public class ManagedModule : kb {
        
        private string fileName;
        private ManagedAssemblyRef assembly;
        private static uint moduleCounter;
        
        internal ManagedModule(bi a, Tb c) : base(a) {
            fileName = a.W();
            uint b = a.R();
            // An id of 0 marks a module with no assembly, the same 0 that WriteModuleData writes
            // for that case. Any other id that the lookup cannot resolve ends the read with an
            // IOException.
            if (!b.Equals(0u)) {
                assembly = c.w(b);
                if (assembly == null) {
                    throw new System.IO.IOException("Assembly not found.");
                }
            }
        }
        
        internal ManagedModule(string a) {
            // The counter is raised before it is used, so the first module made this way gets 1.
            uint c = moduleCounter = moduleCounter + 1u;
            y(c, a);
            fileName = a;
        }
            
        /// Gets the filename of the Module.
        public string ModuleName {
            get {
                return fileName;
            }
        }
        /// Gets the Assembly for this Module.
        public ManagedAssemblyRef Assembly {
            get {
                return assembly;
            }
        }

        internal void SetAssembly(ManagedAssemblyRef a) {
            if (assembly != null && !ReferenceEquals(assembly, a)) {
                throw new System.InvalidOperationException("Cannot reassign an Assembly to a Module.");
            }
            assembly = a;
        }

        internal override void WriteModuleData(BinaryWriter a) {
            base.WriteModuleData(a);
            a.Write(fileName);
            a.Write((uint)(assembly != null ? assembly.GetAssemblyId() : 0));
        }
    }
}
