/*
 * Holds one process's identity, bitness, runtime and state as public fields that XmlSerializer
 * writes into the profiler schema namespace; the class has no behaviour of its own.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace GaltaVan.NetMemProfiler.Core.Serialization
{
	[Serializable]
	[XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
	public sealed class ProcessHeader
	{
		public int ProcessNo;
		public bool Is64Bit;
		public bool ResourceTrackerEnabled;
		public bool IsDotNet;
		public string MachineName;
		public int Pid;
		public string ProcessName;
		public string ProcessPath;

		/// <summary>
		/// XmlSerializer leaves out a field whose value equals its DefaultValue, so false here,
		/// null below and an ExitCode of 0 produce no element.
		/// </summary>
		[DefaultValue(false)]
		public bool IsPrimaryProcess;

		[DefaultValue(null)]
		public string ProcessStartTime;

		public ProfilingType ProfilingType;

		[DefaultValue(null)]
		public bool? IsAttached;

		[DefaultValue(0)]
		public int ExitCode;

		public int? AvailableRealTimeData;
	}
}
