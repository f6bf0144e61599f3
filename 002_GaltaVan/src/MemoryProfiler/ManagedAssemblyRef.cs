/*
 * Reads one assembly reference from a stream in a fixed order (id, name, public key token, four
 * version parts) and keeps only its id and a full name built through AssemblyName. Write puts out
 * the same fields in the same order. Because only the full name is stored, Write gets the name,
 * token and version back by parsing that string again.
 */
namespace MemoryProfiler {
    using System;
    using System.IO;
    using System.Reflection;

    /// A Reference to an Assembly.
    public class ManagedAssemblyRef {
        private uint id;
        private string fullName;
        
        /// <summary>
        /// A token length outside 0 to 65536 stops the read with an IOException, and a length of 0
        /// leaves the token null. If Version or AssemblyName rejects the parts, for example a
        /// negative version number, the name becomes &lt;Invalid&gt;, unless lA.L returns true for
        /// the exception, in which case it is rethrown.
        /// </summary>
        internal ManagedAssemblyRef(bi b) {
            id = b.R();
            string c = Ps.S(b.W());
            byte[] d = null;
            int f = b.C();
            if (f < 0 || f > 65536) {
                throw new System.IO.IOException("Failed to read ManagedAssembly, invalid public key token in file.");
            }
            if (f > 0) {
                d = b.J(f);
            }
            int h = b.A();
            int i = b.A();
            int j = b.A();
            int l = b.A();
            AssemblyName m = new AssemblyName();
            try {
                Version n = new Version(h, i, j, l);
                m.Name = c;
                m.Version = n;
                m.SetPublicKeyToken(d);
                this.fullName = Ps.S(m.FullName);
            } catch (System.Exception o) {
                if (lA.L(o)) {
                  throw;
                }
                m.Name = "<Invalid>";
                this.fullName = Ps.S(m.Name);
            }
        }
            
        internal uint GetAssemblyId() {
            return id;
        }
        
        /// Gets the fully-qualified name for this Assembly.
        public string FullName {
            get {
                return fullName;
            }
        }

        public Assembly LoadAssembly(bool b) {
            return null;
        }

        internal void Write(BinaryWriter b) {
            b.Write(id);
            AssemblyName c = new AssemblyName(fullName);
            b.Write(c.Name);
            byte[] d = c.GetPublicKeyToken();
            if (d != null) {
                b.Write(d.Length);
                b.Write(d);
            } else {
                b.Write(0);
            }
            Version f = c.Version;
            if (f != null) {
                b.Write((ushort)f.Major);
                b.Write((ushort)f.Minor);
                b.Write((ushort)f.Build);
                b.Write((ushort)f.Revision);
            } else {
                b.Write((ushort)0); // Major
                b.Write((ushort)0); // Minor
                b.Write((ushort)0); // Build
                b.Write((ushort)0); // Revision
            }
        }

        /// <summary>
        /// Only the full name is copied; this instance keeps its own id.
        /// </summary>
        internal void CopyFrom(ManagedAssemblyRef b) {
            fullName = b.fullName;
        }
    }
}
