/*
 * Subclasses System.ApplicationException; both constructors pass the message, and optionally the
 * inner exception, to the base.
 */
using System;


namespace W
{
	public class ApplicationExceptionPlus: System.ApplicationException
    {
		public ApplicationExceptionPlus(string s): base(s)
        {
		}

		public ApplicationExceptionPlus(string s, Exception e): base(s, e)
        {
		}
	}
}
