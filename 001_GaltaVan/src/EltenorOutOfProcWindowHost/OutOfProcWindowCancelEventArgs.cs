/*
 * Event data for a cancellable window event; it carries the OutOfProcWindow concerned so that
 * handlers can set Cancel for that window.
 */
using System.ComponentModel;

namespace EltenorOutOfProcWindowHost
{
    internal class OutOfProcWindowCancelEventArgs : CancelEventArgs
    {
        private readonly OutOfProcWindow window;
        internal OutOfProcWindowCancelEventArgs(OutOfProcWindow window)
        {
            this.window = window;
        }

        internal OutOfProcWindow Window
        {
            get
            {
                return this.window;
            }
        }
    }
}
