/*
 * Declares the shared plain data types of the App namespace: enums, flag sets, value structs, two
 * interfaces, a delegate, constant holders and Windows shell P/Invoke declarations. None of these
 * types holds logic or shared state. They fix names, numeric values and field widths, and for
 * DosHeader and NativeResult they also fix the memory layout used when data crosses into native
 * code. The array and string fields in these structs are references, so copying a struct shares
 * those objects, and a default instance leaves them null. The flag enums give each member its own
 * bit, so members combine with bitwise OR.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace App
{
    /// <summary>
    /// Values rise from Off at 0 to Trace at 6, so default(SeverityLevel) is Off and numeric
    /// comparisons follow the declared order; for example, a check for level &lt;= Warning accepts
    /// Fatal, Error and Warning.
    /// </summary>
    internal enum SeverityLevel : int
    {
        Off = 0,
        Fatal = 1,
        Error = 2,
        Warning = 3,
        Information = 4,
        Debug = 5,
        Trace = 6,
    }

    /// <summary>
    /// Each member is a distinct bit, so ReadOnly | Archive gives 9, and (value &amp; Hidden) != 0
    /// tests a single flag; the ushort backing type caps any combination at 65535.
    /// </summary>
    [Flags]
    internal enum FileAttributeFlags : ushort
    {
        ReadOnly = 1,
        Hidden = 2,
        SystemFile = 4,
        Archive = 8,
        Temporary = 16,
        Compressed = 32,
        Encrypted = 64,
        Offline = 128,
        Sparse = 256,
    }

    /// <summary>
    /// Offset and Length are unsigned 32-bit values, from 0 to 4294967295; Name is null in a
    /// default instance.
    /// </summary>
    internal struct ChunkInfo
    {
        internal uint Offset;
        internal uint Length;
        internal string Name;
    }

    internal struct RecordHeader
    {
        internal uint CreatedTime;
        internal uint ModifiedTime;
        internal ushort Major;
        internal ushort Minor;
        internal byte Checksum;
        /// <summary>
        /// Build is an array reference, so copying a RecordHeader makes both copies share the same
        /// bytes.
        /// </summary>
        internal byte[] Build;
        internal string Name;
    }

    internal struct PayloadChunk
    {
        internal uint Sequence;
        /// <summary>
        /// Copying a PayloadChunk shares Data rather than duplicating it; a default instance holds
        /// null here.
        /// </summary>
        internal byte[] Data;
    }

    internal struct LabelBox
    {
        internal string Label;
    }

    internal struct ArchiveEntry
    {
        internal uint Size;
        internal ushort Count;
        internal ushort Index;
        /// <summary>
        /// Names is a separate array, and nothing in the struct ties its length to Count or Index.
        /// </summary>
        internal string[] Names;
    }

    /// <summary>
    /// Unknown is -1 rather than 0, so default(JobState) and an uncast zero both read as None, not
    /// Unknown.
    /// </summary>
    internal enum JobState : int
    {
        Unknown = -1,
        None = 0,
        Ready = 1,
        Busy = 2,
        Waiting = 3,
        Running = 4,
        Stopped = 5,
        Failed = 6,
    }

    /// <summary>
    /// Disabled is 0, so a default ToggleState is Disabled.
    /// </summary>
    internal enum ToggleState : int
    {
        Disabled = 0,
        Enabled = 1,
    }

    internal struct VersionRecord
    {
        internal uint Revision;
        internal uint Checksum;
        internal uint Length;
        internal string Name;
    }

    /// <summary>
    /// The three bits 1, 2 and 4 combine to 7 when Read, Write and Delete are all set.
    /// </summary>
    [Flags]
    internal enum ShareMode : ushort
    {
        Read = 1,
        Write = 2,
        Delete = 4,
    }

    internal struct SequencedPayload
    {
        internal uint Sequence;
        internal byte[] Payload;
    }

    /// <summary>
    /// Explicit layout fixes the struct at 64 bytes with two mapped fields: Magic occupies bytes 0
    /// to 1 and NtHeaderOffset bytes 60 to 63, ending exactly at the declared size, while bytes 2
    /// to 59 are not mapped by this type.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 64)]
    internal struct DosHeader
    {
        /// <summary>
        /// Typed as short to match Magic, so the two compare without a cast.
        /// </summary>
        public const short MagicValue = 23117;

        [FieldOffset(0)]
        public short Magic;

        [FieldOffset(60)]
        public int NtHeaderOffset;
    }

    /// <summary>
    /// Members are listed out of numeric order; each kind is defined by its value, not its
    /// position, and Empty at 0 is the default.
    /// </summary>
    internal enum PacketKind : int
    {
        Marker = 61584,
        Reserved = 16,
        Signal = 21587,
        Empty = 0,
    }

    internal struct Stamp
    {
        internal ushort Tag;
        internal uint Size;
    }

    /// <summary>
    /// Its members match the names and types of SmtpClient's Host, Port, Credentials, EnableSsl and
    /// Send(MailMessage); because it extends IDisposable, each instance should be disposed after
    /// use.
    /// </summary>
    internal interface ISmtpSender : IDisposable
    {
        string Host { get; set; }

        int Port { get; set; }

        ICredentialsByHost Credentials { get; set; }

        bool EnableSsl { get; set; }

        void Send(MailMessage message);
    }

    /// <summary>
    /// Hidden is 0, so a default Visibility is Hidden.
    /// </summary>
    internal enum Visibility : int
    {
        Hidden = 0,
        Visible = 1,
    }

    /// <summary>
    /// Width and Height are ushort and so cap at 65535, while X and Y are 32-bit unsigned.
    /// </summary>
    internal struct ScreenBounds
    {
        internal uint X;
        internal uint Y;
        internal ushort Width;
        internal ushort Height;
    }

    internal struct TaggedSequence
    {
        internal ushort Tag;
        internal uint Sequence;
    }

    internal struct NativeResult
    {
        internal int Status;
        internal IntPtr Pointer;

        /// <summary>
        /// Marshals Succeeded as a 4-byte Win32 BOOL, where any nonzero value reads back as true.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        internal bool Succeeded;
    }

    internal struct Coordinates3D
    {
        internal int X;
        internal int Y;
        internal int Z;
    }

    internal struct BlockInfo
    {
        internal uint Revision;
        internal uint Size;
        internal ushort Count;
        internal string Name;
    }

    /// <summary>
    /// Each member's suffix equals its value, from 0 through 27, so casting an int in that range
    /// yields the member with the same number.
    /// </summary>
    internal enum ResultCode : int
    {
        Code0 = 0,
        Code1 = 1,
        Code2 = 2,
        Code3 = 3,
        Code4 = 4,
        Code5 = 5,
        Code6 = 6,
        Code7 = 7,
        Code8 = 8,
        Code9 = 9,
        Code10 = 10,
        Code11 = 11,
        Code12 = 12,
        Code13 = 13,
        Code14 = 14,
        Code15 = 15,
        Code16 = 16,
        Code17 = 17,
        Code18 = 18,
        Code19 = 19,
        Code20 = 20,
        Code21 = 21,
        Code22 = 22,
        Code23 = 23,
        Code24 = 24,
        Code25 = 25,
        Code26 = 26,
        Code27 = 27,
    }

    internal enum Direction : int
    {
        Incoming = 0,
        Outgoing = 1,
        Bidirectional = 2,
    }

    /// <summary>
    /// Seven single bits from 1 to 64; setting all of them gives 127.
    /// </summary>
    [Flags]
    internal enum PermissionFlags : ushort
    {
        Execute = 1,
        Append = 2,
        Create = 4,
        Rename = 8,
        Exclusive = 16,
        Inherit = 32,
        Temporary = 64,
    }

    /// <summary>
    /// Only 1 is named, so default(BufferMode), which is 0, matches no member.
    /// </summary>
    internal enum BufferMode : ushort
    {
        Default = 1,
    }

    /// <summary>
    /// Values jump from 4 to 10, so casting 5 through 9 produces unnamed values; Enum.IsDefined
    /// tells them apart from real members.
    /// </summary>
    internal enum ConnectionState : int
    {
        Closed = 0,
        Connecting = 1,
        Connected = 2,
        Closing = 3,
        Faulted = 4,
        Reset = 10,
    }

    internal struct ShortPair
    {
        internal ushort Width;
        internal ushort Height;
    }

    internal struct FileEntry
    {
        internal uint Size;
        internal uint CreatedTime;
        internal string Name;
    }

    internal struct ExtendedRecordHeader
    {
        internal uint CreatedTime;
        internal uint ModifiedTime;
        internal ushort Major;
        internal ushort Minor;
        internal ushort Build;
        internal string Name;
    }

    /// <summary>
    /// Every counter except Flags is a uint, so arithmetic on Total or Samples in an unchecked
    /// context wraps past 4294967295 instead of throwing.
    /// </summary>
    internal struct StatisticsBlock
    {
        internal uint Minimum;
        internal uint Maximum;
        internal uint Total;
        internal uint Peak;
        internal uint Samples;
        internal ushort Flags;
        internal uint Revision;
    }

    internal struct IndexEntry
    {
        internal uint Size;
        internal ushort Level;
        internal ushort Revision;
        internal uint Offset;
    }

    /// <summary>
    /// 134217728 is 1 &lt;&lt; 27, which leaves the lower bits free for other flags combined with
    /// it.
    /// </summary>
    [Flags]
    internal enum SearchFlags : int
    {
        IncludeHidden = 134217728,
    }

    internal struct Holder
    {
        internal HandleOffset Inner;
    }

    internal struct ByteBuffer
    {
        internal byte[] Data;
    }

    internal enum CompressionMode : int
    {
        None = 0,
        Fast = 1,
        Optimal = 2,
    }

    internal struct SegmentInfo
    {
        internal uint Offset;
        internal ushort Count;
        internal uint Length;
    }

    /// <summary>
    /// Four 64-bit words give 32 bytes in total.
    /// </summary>
    internal struct Digest256
    {
        internal ulong Word0;
        internal ulong Word1;
        internal ulong Word2;
        internal ulong Word3;
    }

    /// <summary>
    /// Exposes a call tree as two item collections, plus lookups by node id and by numeric frame
    /// id.
    /// </summary>
    internal interface ICallTreeSource
    {
        ItemCollection<GaltaVan.Profiler.CallTreeNode> RootNodes { get; }

        ItemCollection<GaltaVan.Metadata.ICallStackFrame> Frames { get; }

        GaltaVan.Profiler.CallTreeNode GetNode(GaltaVan.Profiler.CallTreeNodeId nodeId);

        GaltaVan.Metadata.ICallStackFrame GetFrame(uint frameId);
    }

    /// <summary>
    /// SuppressUnmanagedCodeSecurity removes the per-call stack walk for unmanaged-code permission
    /// on runtimes that enforce code access security.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal static class NativeMethods
    {
        /// <summary>
        /// With CharSet.Auto, the runtime binds to the Unicode entry point on current Windows and
        /// marshals strings to match; the structure is passed by value.
        /// </summary>
        [DllImport("Shell32", EntryPoint = "SHFileOperation", CharSet = CharSet.Auto)]
        internal static extern int SHFileOperation(ShFileOpStruct fileOp);

        /// <summary>
        /// The StringBuilder receives the result path, so it needs enough capacity before the call;
        /// the returned IntPtr is a status value, not memory to free.
        /// </summary>
        [DllImport("Shell32", EntryPoint = "FindExecutable", CharSet = CharSet.Auto)]
        internal static extern IntPtr FindExecutable([MarshalAs(UnmanagedType.LPTStr)] string file, [MarshalAs(UnmanagedType.LPTStr)] string directory, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder result);

        /// <summary>
        /// outBufferSize counts characters and must not exceed outBuffer's capacity; reserved must
        /// be IntPtr.Zero, and the int returned is an HRESULT that is zero on success.
        /// </summary>
        [DllImport("Shlwapi", EntryPoint = "SHLoadIndirectString")]
        internal static extern int SHLoadIndirectString([MarshalAs(UnmanagedType.LPWStr)] string source, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder outBuffer, int outBufferSize, IntPtr reserved);
    }

    internal struct PacketEnvelope
    {
        internal uint Id;
        internal uint Version;
        /// <summary>
        /// SegmentInfo is a value type, so the envelope embeds its own copy of those fields rather
        /// than a reference.
        /// </summary>
        internal SegmentInfo Header;
    }

    internal struct PortPair
    {
        internal ushort Source;
        internal ushort Destination;
    }

    internal struct SizeHolder
    {
        internal uint Size;
    }

    internal struct ArrayHeader
    {
        internal uint Capacity;
        internal uint Used;
        internal uint Size;
        /// <summary>
        /// Count is 16-bit while the other three fields are 32-bit, so it tops out at 65535.
        /// </summary>
        internal ushort Count;
    }

    internal static class XmlNamespaces
    {
        /// <summary>
        /// As a const, the value is copied into each referencing assembly at compile time.
        /// </summary>
        internal const string ServiceNamespace = "http://nlog-project.org/ws/";
    }

    internal struct AssemblyVersion
    {
        internal ushort Major;
        internal ushort Minor;
        internal uint Build;
        internal uint Revision;
    }

    /// <summary>
    /// Follows the sender-plus-arguments shape of .NET event handlers, so it can back an event that
    /// passes its raiser as source.
    /// </summary>
    internal delegate void StatusChangedHandler(object source, StatusChangedEventArgs e);

    /// <summary>
    /// Stages run from 0 to 5 in declared order, so default(StageKind) is Initial.
    /// </summary>
    internal enum StageKind : int
    {
        Initial = 0,
        Loading = 1,
        Processing = 2,
        Validating = 3,
        Completing = 4,
        Finished = 5,
    }

    /// <summary>
    /// OffsetMedium and OffsetLarge hold the same value, so a number that matches one matches the
    /// other; PortBase, PortBaseNext and PortBaseLast are the consecutive numbers 26126 to 26128.
    /// </summary>
    internal static class ProtocolConstants
    {
        public const uint TextMarkerLarge = 808471376u;
        public const uint TextMarkerSmall = 101075792u;
        public const uint TextMarkerMedium = 117853008u;
        public const uint TextMarkerAlt = 101010256u;
        public const int OffsetSmall = 67324752;
        public const int OffsetMedium = 134695760;
        public const int OffsetLarge = 134695760;
        public const int OffsetExtra = 33639248;
        public const int BlockSizeLarge = 192;
        public const int BlockSizeSmall = 128;
        public const ushort PortBase = 26126;
        public const ushort PortBaseNext = 26127;
        public const ushort PortBaseLast = 26128;
    }

    /// <summary>
    /// Names do not follow values: Code1 is 0, Code5 is 8, and values are sparse up to 1657, so raw
    /// integers must be converted by value and checked with Enum.IsDefined rather than mapped by
    /// position.
    /// </summary>
    internal enum MessageKind : int
    {
        Code1 = 0,
        Code2 = 1,
        Code3 = 2,
        Code4 = 3,
        Code5 = 8,
        Code6 = 1032,
        Code7 = 1544,
        Code8 = 259,
        Code9 = 515,
        Code10 = 771,
        Code11 = 1027,
        Code12 = 1539,
        Code13 = 4,
        Code14 = 7,
        Code15 = 96,
        Code16 = 97,
        Code17 = 16,
        Code18 = 1040,
        Code19 = 1552,
        Code20 = 32,
        Code21 = 1056,
        Code22 = 1568,
        Code23 = 112,
        Code24 = 1136,
        Code25 = 1648,
        Code26 = 113,
        Code27 = 1137,
        Code28 = 1649,
        Code29 = 104,
        Code30 = 1128,
        Code31 = 1640,
        Code32 = 105,
        Code33 = 1129,
        Code34 = 1641,
        Code35 = 17,
        Code36 = 1041,
        Code37 = 1553,
        Code38 = 33,
        Code39 = 1057,
        Code40 = 1569,
        Code41 = 114,
        Code42 = 1138,
        Code43 = 1650,
        Code44 = 115,
        Code45 = 1139,
        Code46 = 1651,
        Code47 = 18,
        Code48 = 34,
        Code49 = 1042,
        Code50 = 1058,
        Code51 = 1554,
        Code52 = 1570,
        Code53 = 116,
        Code54 = 1140,
        Code55 = 1652,
        Code56 = 117,
        Code57 = 1141,
        Code58 = 1653,
        Code59 = 19,
        Code60 = 1043,
        Code61 = 1555,
        Code62 = 35,
        Code63 = 1059,
        Code64 = 1571,
        Code65 = 118,
        Code66 = 1142,
        Code67 = 1654,
        Code68 = 119,
        Code69 = 1143,
        Code70 = 1655,
        Code71 = 20,
        Code72 = 1044,
        Code73 = 1556,
        Code74 = 36,
        Code75 = 1060,
        Code76 = 1572,
        Code77 = 120,
        Code78 = 1144,
        Code79 = 1656,
        Code80 = 121,
        Code81 = 1145,
        Code82 = 1657,
        Code83 = 64,
        Code84 = 1088,
        Code85 = 1600,
        Code86 = 65,
        Code87 = 1089,
        Code88 = 1601,
        Code89 = 66,
        Code90 = 1090,
        Code91 = 1602,
        Code92 = 67,
        Code93 = 1091,
        Code94 = 1603,
        Code95 = 80,
        Code96 = 1104,
        Code97 = 1616,
        Code98 = 81,
        Code99 = 1105,
        Code100 = 1617,
        Code101 = 82,
        Code102 = 1106,
        Code103 = 1618,
        Code104 = 83,
        Code105 = 1107,
        Code106 = 1619,
        Code107 = 48,
        Code108 = 1072,
        Code109 = 1584,
        Code110 = 49,
        Code111 = 1073,
        Code112 = 1585,
        Code113 = 50,
        Code114 = 1074,
        Code115 = 1586,
        Code116 = 51,
        Code117 = 1075,
        Code118 = 1587,
    }

    internal struct TaggedPayload
    {
        internal ushort Tag;
        /// <summary>
        /// Payload is an array reference, null by default and shared between copies of the struct.
        /// </summary>
        internal byte[] Payload;
    }
}
