/*
 * Stands for a status message held by a tracker with a priority; disposing it asks that tracker to
 * remove it, so a using block can bound the message's lifetime.
 */
using System;

namespace GaltaVan.Profiler
{
    public class ActiveStatusMessage : IDisposable
    {
        private StatusMessageTracker tracker;

        private string message;

        private int priority;

        internal ActiveStatusMessage(StatusMessageTracker tracker, string message, int priority)
        {
            this.tracker = tracker;
            this.message = message;
            this.priority = priority;
        }

        /// <summary>
        /// Always false, whatever the message or priority.
        /// </summary>
        public bool AllowCancel { get { return false; } }

        public string Message { get { return this.message; } }

        public int Priority { get { return this.priority; } }

        public void Dispose()
        {
            this.tracker.RemoveMessage(this);
        }
    }
}
