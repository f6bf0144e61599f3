using System;
using System.Runtime.Serialization;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// Detail of the faults that the remote services declare with FaultContract: the message of
	/// the error that refused the call, and the type of the exception that raised it.
	/// </summary>
	[DataContract(Namespace = "http://schemas.galtavan.se/memprofiler")]
	public class ProfilerFault
	{
		public ProfilerFault(string message)
		{
			this.Message = message;
		}

		public ProfilerFault(Exception exception)
		{
			this.Message = exception.Message;
			this.ExceptionType = exception.GetType().FullName;
		}

		[DataMember]
		public string Message { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public string ExceptionType { get; set; }
	}
}
