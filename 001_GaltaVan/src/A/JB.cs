using GaltaVan.Profiler.Services;

namespace A
{
	/// <summary>
	/// The decompiler service of the out-of-process UI: decompiled source is shown by the host
	/// (Visual Studio), reached through the host object.
	/// </summary>
	internal class JB : IDecompilerService
	{
		private readonly RN outOfProcHost;

		internal JB(RN outOfProcHost)
		{
			this.outOfProcHost = outOfProcHost;
		}
	}
}
