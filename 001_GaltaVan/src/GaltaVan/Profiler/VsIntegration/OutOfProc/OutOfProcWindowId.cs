using System;
using System.Runtime.Serialization;

namespace GaltaVan.Profiler.VsIntegration.OutOfProc
{
    /// <summary>
    /// Identifies a window of this process that Visual Studio hosts. Empty stands for no window:
    /// commands sent with it go to the main (default) command handler.
    /// </summary>
    [DataContract( Namespace = "http://schemas.galtavan.se/memprofiler" )]
    public struct OutOfProcWindowId : IEquatable<OutOfProcWindowId>
    {
        /// <summary>
        /// This equals default(OutOfProcWindowId), since both hold Guid.Empty.
        /// </summary>
        public static readonly OutOfProcWindowId Empty = new OutOfProcWindowId( Guid.Empty );

        /// <summary>
        /// This GUID is the only state. Equality, hashing and ToString all use it alone.
        /// </summary>
        [DataMember]
        private Guid id;

        /// <summary>
        /// The constructor is private, so ids come only from Empty, NewId, default or
        /// deserialization.
        /// </summary>
        private OutOfProcWindowId( Guid id )
        {
            this.id = id;
        }

        public static OutOfProcWindowId NewId()
        {
            // A random GUID makes ids of different windows practically never collide.
            return new OutOfProcWindowId( Guid.NewGuid() );
        }

        public bool Equals( OutOfProcWindowId other )
        {
            return this.id == other.id;
        }

        public override bool Equals( object obj )
        {
            // Null, and values of any other type, give false.
            return obj is OutOfProcWindowId && this.Equals( (OutOfProcWindowId)obj );
        }

        public override int GetHashCode()
        {
            return this.id.GetHashCode();
        }

        public override string ToString()
        {
            return this.id.ToString();
        }

        public static bool operator ==( OutOfProcWindowId left, OutOfProcWindowId right )
        {
            return left.Equals( right );
        }

        public static bool operator !=( OutOfProcWindowId left, OutOfProcWindowId right )
        {
            return !left.Equals( right );
        }
    }
}
