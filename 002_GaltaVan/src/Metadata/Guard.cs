using System;

namespace Metadata
{
    /// <summary>
    /// Argument checks that throw the matching argument exception.
    /// </summary>
    internal static class Guard
    {
        public static void NotNull(Object value, String name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }

        /// <summary>
        /// Throws when <paramref name="outOfRange"/> is true.
        /// </summary>
        public static void OutOfRange(Boolean outOfRange, String name)
        {
            if (outOfRange)
            {
                throw new ArgumentOutOfRangeException(name);
            }
        }
    }
}
