namespace GaltaVan.Profiler
{
	/// <summary>
	/// Writes the profiler folders' settings to the registry key they are read from.
	/// </summary>
	internal static class RegistryAccess
	{
		internal static string GetKeyPath()
		{
			return @"Software\GaltaVan\MemProfiler4";
		}

		/// <summary>
		/// Writes the value under HKLM or HKCU; false when it could not be written.
		/// </summary>
		internal static bool TrySetValue(string key, object value, bool storeInLocalMachine)
		{
			return ProfilerRegistrySettingsProvider.SetInRegistry(GetKeyPath(), key, value, storeInLocalMachine);
		}

		internal static void SetValue(string key, object value)
		{
			TrySetValue(key, value, false);
		}
	}
}
