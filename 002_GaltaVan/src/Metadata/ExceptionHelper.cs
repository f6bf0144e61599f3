using System;
using System.Threading;

namespace Metadata
{
    internal static class ExceptionHelper
    {
        /// <summary>
        /// True for exceptions that must never be swallowed by a catch-all handler.
        /// </summary>
        public static Boolean IsCritical(Exception exception)
        {
            return exception is OutOfMemoryException || exception is StackOverflowException ||
                exception is ThreadAbortException || exception is AccessViolationException;
        }
    }
}
