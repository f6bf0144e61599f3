namespace GaltaVan.Profiler.Services
{
	/// <summary>
	/// Shows the decompiled source of code that has no source file. The views that ask for it are
	/// not part of this program, so nothing is asked of it yet.
	/// </summary>
	public interface IDecompilerService
	{
	}
}
