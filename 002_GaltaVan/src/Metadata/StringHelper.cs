using System;

namespace Metadata
{
    internal static class StringHelper
    {
        /// <summary>
        /// The placeholder written where a name is not known.
        /// </summary>
        public static String UnknownText()
        {
            return "<Unknown>";
        }
    }
}
