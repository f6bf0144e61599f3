using System;
using System.ServiceModel;

using GaltaVan.Profiler.Remote;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// An error that the profiler reports with a message of its own.
	/// </summary>
	public class ProfilerException : ApplicationException
	{
		public ProfilerException(string message) : base(message)
		{
		}

		public ProfilerException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
