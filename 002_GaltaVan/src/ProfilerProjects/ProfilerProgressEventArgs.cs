/*
 * Progress change event arguments that add a typed ProfilerProgress accessor.
 */
using System.ComponentModel;
using GaltaVan.Threading;

namespace ProfilerProjects {

    public partial class ProfilerProgressEventArgs : ProgressChangedEventArgs
    {
        public ProfilerProgress Progress
        {
            get { return this.M; }
        }
    }
}
