/*
 * Defines numbered architecture and runtime kind enums and a delegate that acts on a
 * HierarchicalReader.
 */
using GaltaVan.Serialization;

namespace GaltaVan.Profiler.Runtime
{
	public enum Architecture
	{
		Unknown = 0,
		X86 = 1,
		Amd64 = 2,
		Arm = 3
	}

	public enum RuntimeFlavor
	{
		Desktop = 0,
		CoreCLR = 1,
		Native = 2
	}
}

namespace GaltaVan.Serialization
{
	public delegate void ReaderAction( HierarchicalReader reader );
}
