/*
 * Event data carrying the OutOfProcWindow concerned, used when the manager raises its activation,
 * deactivation and close events.
 */
using System;

namespace EltenorOutOfProcWindowHost
{
    internal class OutOfProcWindowEventArgs : EventArgs
    {
        private readonly OutOfProcWindow window;
        internal OutOfProcWindowEventArgs(OutOfProcWindow window)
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
