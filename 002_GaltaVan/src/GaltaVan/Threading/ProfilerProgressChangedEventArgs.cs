/*
 * Adapts a ProfilerProgress to the standard ProgressChangedEventArgs by passing its overall
 * percentage to the base, while keeping the full snapshot available.
 */
namespace GaltaVan.Threading
{
    using System;
    using System.ComponentModel;

    public class ProfilerProgressChangedEventArgs : System.ComponentModel.ProgressChangedEventArgs
    {
        private ProfilerProgress progress;

        /// <summary>
        /// progress must not be null, because the base call reads from it.
        /// </summary>
        internal ProfilerProgressChangedEventArgs(
            ProfilerProgress progress,
            object userState): base(progress.ProgressPercentage,userState)
        {
            this.progress = progress;
        }


        public ProfilerProgress Progress { get { return this.progress; } }

    }
}
