/*
 * Declares architecture and runtime kinds plus PE image helpers: a data directory's address and
 * size, and machine codes held in 16 bits.
 */
namespace Microsoft.Diagnostics.Runtime
{
	public enum Architecture
	{
		Unknown = 0,
		X86 = 1,
		Amd64 = 2,
		Arm = 3
	}

	public enum ClrFlavor
	{
		Desktop = 0,
		CoreCLR = 1,
		Native = 2
	}
}

namespace Microsoft.Diagnostics.Runtime.Utilities
{
	public struct IMAGE_DATA_DIRECTORY
	{
		public int VirtualAddress;
		public int Size;
	}

	public enum MachineType : ushort
	{
		Native = 0,
		X86 = 332,
		ia64 = 512,
		ARM = 448,
		Amd64 = 34404
	}
}
