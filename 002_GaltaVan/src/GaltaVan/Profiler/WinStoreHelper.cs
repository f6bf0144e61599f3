namespace GaltaVan.Profiler
{
	/// <summary>
	/// Finds the Windows Store apps that start infos name.
	/// </summary>
	internal static class WinStoreHelper
	{
		/// <summary>
		/// Gets the app of package <paramref name="packageId"/> launched by
		/// <paramref name="appUserModelId"/>, or null when either id is missing. The installed
		/// package is not queried, so the user model id stands for the display name.
		/// </summary>
		internal static WinStoreApp GetAppFromId(string packageId, string appUserModelId)
		{
			if (string.IsNullOrEmpty(packageId) || string.IsNullOrEmpty(appUserModelId))
				return null;

			return new WinStoreApp(new WinStorePackage(packageId), appUserModelId, appUserModelId);
		}
	}
}
