using System;
using System.IO;
using System.Reflection;

using GaltaVan;

namespace App.Analysis
{
    /// <summary>
    /// Assembly record read from and written back to the metadata stream. Only the id and the
    /// formatted full name are kept; name, key token and version are rebuilt from the full name
    /// when written.
    /// </summary>
    public class AssemblyRef
    {
        private uint fakeId;
        private string fullName;

        /// <summary>
        /// Field order must match Write: id, name, key token length, key token bytes, then four
        /// 16-bit version parts.
        /// </summary>
        internal AssemblyRef( MetadataReader data )
        {
            this.fakeId = data.M();
            string name = StringPool.M(data.f());
            byte[] publicKeyToken = null;
            int publicKeyLength = data.O();
            // A length outside 0..65536 means the stream is out of step, so reading stops here
            // rather than allocating a huge array.
            if( publicKeyLength < 0 || publicKeyLength > 65536)
            {
                throw new IOException("Failed to read ManagedAssembly, invalid public key token in file.");
            }
            // A zero length leaves the token null, so the full name carries no key token.
            if( publicKeyLength > 0)
            {
                // Use direct arrays.
                publicKeyToken = data.L( publicKeyLength );
            }

            int majVer = data.S();
            int minVer = data.S();
            int majBuild = data.S();
            int minRev = data.S();

            AssemblyName asmName = new AssemblyName();
            try
            {
                // Version throws for negative parts, and building the full name can throw for a
                // malformed name. Both are handled below.
                Version asmVersion = new Version( majVer, minVer, majBuild, minRev );
                asmName.Name = name;
                asmName.Version = asmVersion;
                asmName.SetPublicKeyToken( publicKeyToken );
                this.fullName = StringPool.M(asmName.FullName);
            }
            catch( Exception e )
            {
                // Exceptions selected by the filter are rethrown; all others fall back to the
                // placeholder name.
                if( ExceptionFilter.c(e) )
                {
                    throw;
                }
                // It is possible that the assembly full name is invalid (i.e. has a wrong format).
                // This can occur since the assembly full name is created on the target platform.
                // However, we cannot just throw an exception, since that would make all types
                // from the assembly inaccessible. Hence we fake the AssemblyFullName by using
                // a placeholder name instead.
                asmName.Name = "<Invalid>";
                this.fullName = StringPool.M(asmName.Name);
            }
        }

        internal uint GetAssemblyId()
        {
            return this.fakeId;
        }

        public string FullName
        {
            get
            {
                return this.fullName;
            }
        }
        public Assembly Load(bool throwOnError) => null;
        /// <summary>
        /// Must stay the mirror of the reading constructor. The full name is parsed back into
        /// parts, so a placeholder name is written with no key token and version 0.0.0.0.
        /// </summary>
        internal void Write(BinaryWriter writer)
        {
            writer.Write(this.fakeId);
            AssemblyName asmName = new AssemblyName(this.fullName);
            writer.Write(asmName.Name);
            byte[] pkt = asmName.GetPublicKeyToken();
            // A zero length is read back as "no public key token".
            if (pkt != null)
            {
                writer.Write(pkt.Length);
                writer.Write(pkt);
            }
            else
            {
                writer.Write(0);
            }
            Version asmVersion = asmName.Version;
            if (asmVersion != null)
            {
                // Each part is cast to UInt16. A version with no build or revision has -1 there,
                // which is written as 65535.
                writer.Write((UInt16)asmVersion.Major);
                writer.Write((UInt16)asmVersion.Minor);
                writer.Write((UInt16)asmVersion.Build);
                writer.Write((UInt16)asmVersion.Revision);
            }
            else
            {
                writer.Write((UInt16)0);
                writer.Write((UInt16)0);
                writer.Write((UInt16)0);
                writer.Write((UInt16)0);
            }
        }

        /// <summary>
        /// Updates this assembly from a newer instance
        /// </summary>
        /// <param name="newAsm">The newer instance.</param>
        internal void CopyFrom( AssemblyRef newAsm )
        {
            // Only the name is taken; the id stays the same, so existing references to this id
            // still resolve.
            this.fullName = newAsm.fullName;
        }
    }
}
