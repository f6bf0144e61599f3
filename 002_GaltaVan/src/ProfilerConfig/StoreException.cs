/*
 * Application exception carrying a message and, optionally, the exception that caused it.
 */
using System;
namespace ProfilerConfig
{
	public class StoreException : ApplicationException
	{
		public StoreException(string message) : base(message)
		{
		}

		public StoreException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
