/*
 * The exception carries a message and, through the second constructor, the inner exception that
 * caused it.
 */
using System;

namespace GaltaVan.Profiler.Memory
{
    public class UnmanagedMemoryTrackerException : System.ApplicationException
    {
        public UnmanagedMemoryTrackerException(string msg)
            : base(msg)
        {
        }

        public UnmanagedMemoryTrackerException(string msg, Exception innerException)
            : base(msg, innerException)
        {
        }
    }
}
