/*
 * Extends ProgressChangedEventArgs with a read-only accessor for the profiler progress object it
 * carries.
 */
using System.ComponentModel;
using GaltaVan.Threading;

namespace Profiling.Sessions
{
    public partial class ProgressEventArgs : ProgressChangedEventArgs
    {
        public ProfilerProgress Progress
        {
            get
            {
                return this.progress;
            }
        }
    }
}
