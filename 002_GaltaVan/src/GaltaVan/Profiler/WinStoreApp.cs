namespace GaltaVan.Profiler
{
	/// <summary>
	/// A Windows Store app: the package it is installed from and its user model id, which is what
	/// the app is launched by.
	/// </summary>
	public class WinStoreApp
	{
		private readonly WinStorePackage package;
		private readonly string userModelId;
		private readonly string displayName;

		public WinStoreApp(WinStorePackage package, string userModelId, string displayName)
		{
			this.package = package;
			this.userModelId = userModelId;
			this.displayName = displayName;
		}

		public WinStorePackage Package
		{
			get { return this.package; }
		}

		public string UserModelId
		{
			get { return this.userModelId; }
		}

		public string DisplayName
		{
			get { return this.displayName; }
		}
	}

	/// <summary>
	/// The installed package of a <see cref="WinStoreApp"/>, known by its package full name.
	/// </summary>
	public class WinStorePackage
	{
		private readonly string id;

		public WinStorePackage(string id)
		{
			this.id = id;
		}

		public string Id
		{
			get { return this.id; }
		}
	}
}
