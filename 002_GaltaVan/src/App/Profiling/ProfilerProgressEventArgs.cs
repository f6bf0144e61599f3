/*
 * Exposes the profiler progress carried by these event arguments as a read-only property.
 */
using System.ComponentModel;

using GaltaVan.Threading;

namespace App.Profiling {
	public partial class ProfilerProgressEventArgs : ProgressChangedEventArgs {
		public ProfilerProgress Progress {
			get { return this.progress; }
		}
	}
}
