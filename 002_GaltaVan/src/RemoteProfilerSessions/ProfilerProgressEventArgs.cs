/*
 * Gives handlers of progress-changed events read-only access to the ProfilerProgress value stored
 * in a field.
 */
using System.ComponentModel;
using GaltaVan.Threading;

namespace RemoteProfilerSessions
{
    public partial class ProfilerProgressEventArgs : ProgressChangedEventArgs
    {
        public ProfilerProgress Progress
        {
            get { return progress; }
        }
    }
}
