/*
 * Exposes the profiler progress value that these progress-changed event arguments carry.
 */
using System.ComponentModel;

namespace Profiler {
    public partial class ProfilerProgressEventArgs : ProgressChangedEventArgs {
        public GaltaVan.Threading.ProfilerProgress Progress {
            get {
                return progress;
            }
        }
    }
}
