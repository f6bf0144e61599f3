using System;
using System.Collections.Generic;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// Windows Store apps to launch together (VsProcessStarter.LaunchAppPackageAsync) or a page of launchable
	/// apps (IWinStoreAppPackageRetrieverService.GetLaunchableApps) identified by its Id.
	/// </summary>
	public class WinStoreAppCollection
	{
		private readonly List<WinStoreApp> apps;

		public WinStoreAppCollection(IEnumerable<WinStoreApp> apps)
		{
			this.Id = Guid.NewGuid();
			this.apps = new List<WinStoreApp>(apps);
		}

		public Guid Id { get; private set; }

		public IList<WinStoreApp> Apps
		{
			get { return this.apps.AsReadOnly(); }
		}
	}
}
