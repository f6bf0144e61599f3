/*
 * Declares an ApplicationException subtype that just passes a message, and optionally an inner
 * exception, to its base constructors.
 */
using System; 

namespace EltenorCore
{
    public class LicenceException : ApplicationException
    {
        public LicenceException(string message)
            : base(message)
        {

        }

        public LicenceException(string message, Exception ex)
            : base(message, ex)
        {

        }

    }
}
