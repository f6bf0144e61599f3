/*
 * Six single-bit flags, so any combination made with bitwise OR stays unambiguous.
 */
namespace GaltaVan.Profiler.RealTime.Memory {
	[System.Flags]
	public enum RealTimeFieldFlags {
		Delta = 0x0001,
		Gc = 0x0002,
		FullGc = 0x0004,
		Allocs = 0x0008,
		GcSummary = 0x0010,
		FullGcSummary = 0x0020,
	}
}
