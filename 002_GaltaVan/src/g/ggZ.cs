using System;
using System.IO;

namespace g
{
    /// <summary>
    /// Represents a module in the metadata.
    /// </summary>
    public class ggZ : TN
    {
        private static uint lastId;

        private string name;
        private ggE assembly;

        /// <summary>
        /// Initializes a new instance of the module from serialized metadata.
        /// </summary>
        internal ggZ(cK reader, SN resolver) : base(reader)
        {
            this.name = reader.X();
            uint id = reader.D();
            // An id of 0 means the module has no assembly. kd writes 0 in that case, so the two
            // sides must keep the same convention.
            if (id != 0u)
            {
                this.assembly = resolver.f(id);

                // A nonzero id that does not resolve means the file refers to an assembly it never
                // defined, so reading stops here.
                if (this.assembly == null)
                    throw new IOException("Assembly not found.");
            }
        }

        /// <summary>
        /// Initializes a new instance of the module with the specified name.
        /// </summary>
        internal ggZ(string name)
        {
            // The counter is static and shared by all modules created by name, so ids rise from 1
            // across the whole process.
            uint id = lastId += 1u;
            this.L(id, name);
            this.name = name;
        }

        /// <summary>
        /// Gets the name of the module.
        /// </summary>
        public string s { get { return this.name; } }

        /// <summary>
        /// Gets the assembly manifest of the module.
        /// </summary>
        public ggE S { get { return this.assembly; } }

        /// <summary>
        /// Assigns the assembly manifest of the module.
        /// </summary>
        internal void P(ggE a)
        {
            // Setting the same assembly again is allowed. Only a change to a different one throws.
            if (this.assembly != null && this.assembly != a)
                throw new InvalidOperationException("Cannot reassign an Assembly to a Module.");

            this.assembly = a;
        }

        /// <summary>
        /// Writes the module to the specified writer.
        /// </summary>
        internal override void kd(System.IO.BinaryWriter writer)
        {
            base.kd(writer);
            writer.Write(this.name);
            // 0 stands for "no assembly" and is read back as absent by the reading constructor.
            writer.Write((uint)(this.assembly != null ? this.assembly.g() : 0));
        }
    }
}
