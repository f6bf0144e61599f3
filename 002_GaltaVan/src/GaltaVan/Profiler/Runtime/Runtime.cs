namespace GaltaVan.Profiler.Runtime
{
	/// <summary>
	/// Approximate runtime platform architecture.
	/// For proper process architecture information, use a host tool like corflags.exe (part of Windows SDK) on the main executable.
	/// </summary>
	public enum Architecture
	{
		/// <summary>
		/// Unknown is first, so a default-initialized value reads as Unknown.
		/// </summary>
		Unknown,
		X86,
		Amd64,
		Arm,
	}

	/// <summary>
	/// Runtime flavor.
	/// </summary>
	public enum RuntimeFlavor
	{
		Desktop,
		CoreCLR,
		Native,
	}
}
