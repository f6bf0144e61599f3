using System;
using GaltaVan.Threading;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// Starts the process of one start info under the profiler. The profiler inside the started
	/// process connects back to the session on a thread of its own, through the callback given
	/// to StartProcess, and from then on the session talks to it through a
	/// <see cref="ProfilerChannel"/>.
	/// </summary>
	internal abstract class ProfilerLauncher : IDisposable
	{
		private readonly ProfileProcessStartInfo startInfo;

		protected ProfilerLauncher(ProfileProcessStartInfo startInfo)
		{
			if (startInfo == null)
			{
				throw new ArgumentNullException("startInfo");
			}
			this.startInfo = startInfo;
		}

		public ProfileProcessStartInfo StartInfo
		{
			get { return this.startInfo; }
		}

		/// <summary>
		/// Starts the process and returns its id. Throws when the process can't be started.
		/// </summary>
		public abstract int StartProcess(ProfilerConnectedCallback connected, TaskProgress progress);

		/// <summary>
		/// Describes how processes are profiled, for the session's LaunchDescription.
		/// </summary>
		public abstract string GetDescription();

		public virtual void Dispose()
		{
		}
	}
}
