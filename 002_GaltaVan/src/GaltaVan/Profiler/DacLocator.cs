using System;
using System.Globalization;
using System.IO;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// Finds the folder of the data access component installed with a .NET Framework runtime.
	/// </summary>
	internal static class DacLocator
	{
		/// <summary>
		/// The runtime folder under the Windows folder (Framework64 in a 64-bit process), or an
		/// empty string when that runtime is not installed.
		/// </summary>
		internal static string GetFolder(Version runtimeVersion)
		{
			string windowsFolder = Environment.GetEnvironmentVariable("WINDIR");
			if (runtimeVersion == null || string.IsNullOrEmpty(windowsFolder))
			{
				return string.Empty;
			}
			string folder = Path.Combine(Path.Combine(windowsFolder, "Microsoft.NET"), Environment.Is64BitProcess ? "Framework64" : "Framework");
			folder = Path.Combine(folder, string.Format(CultureInfo.InvariantCulture, "v{0}.{1}.{2}", runtimeVersion.Major, runtimeVersion.Minor, runtimeVersion.Build));
			return File.Exists(Path.Combine(folder, "mscordacwks.dll")) ? folder : string.Empty;
		}
	}
}
