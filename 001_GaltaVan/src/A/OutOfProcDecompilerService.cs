using GaltaVan.Profiler.Services;

namespace A
{
	/// <summary>
	/// The decompiler service of the out-of-process UI: decompiled source is shown by the host
	/// (Visual Studio), reached through the host object.
	/// </summary>
	internal class OutOfProcDecompilerService : IDecompilerService
	{
		private readonly OutOfProcApp outOfProcHost;

		internal OutOfProcDecompilerService(OutOfProcApp outOfProcHost)
		{
			this.outOfProcHost = outOfProcHost;
		}
	}
}
