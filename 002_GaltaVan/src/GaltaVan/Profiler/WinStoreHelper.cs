using System.IO;
using System.Linq;
using System.Xml.Linq;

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

		/// <summary>
		/// Gets the first app of the package laid out in <paramref name="folder"/> (its
		/// AppxManifest.xml), or null when the folder holds no manifest. The package name stands
		/// for the package family name in the user model id (the publisher hash is not computed).
		/// </summary>
		internal static WinStoreApp GetAppFromFolder(string folder)
		{
			string manifestPath = Path.Combine(folder ?? string.Empty, "AppxManifest.xml");
			if (!File.Exists(manifestPath))
				return null;

			XElement package = XDocument.Load(manifestPath).Root;
			string packageName = (string)package.Elements().FirstOrDefault(e => e.Name.LocalName == "Identity")?.Attribute("Name");
			string appId = (string)package.Descendants().FirstOrDefault(e => e.Name.LocalName == "Application")?.Attribute("Id");
			return appId == null ? null : GetAppFromId(packageName, packageName + "!" + appId);
		}
	}
}
