/*
 * Exposes the progress field of these progress-changed event args as a read-only property.
 */
using System;
using System.ComponentModel;

using GaltaVan.Threading;

namespace App.Remoting.Tcp
{
    public partial class ProfilerProgressEventArgs : ProgressChangedEventArgs
    {
        public ProfilerProgress Progress
        {
            get { return this.progress;  }
        }

    }
}
