/*
 * Adds a typed Progress accessor to the standard progress-changed event arguments, returning the
 * ProfilerProgress held in R.
 */
namespace ProfilerClient
{
    using GaltaVan.Threading;
    using System;
    using System.ComponentModel;

    public partial class ProgressArgs : ProgressChangedEventArgs
    {
        public ProfilerProgress Progress
        {
            get
            {
                return this.R;
            }
        }
    }
}
