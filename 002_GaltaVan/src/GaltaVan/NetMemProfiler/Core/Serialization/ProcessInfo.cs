/*
 * Carries one process's identity and bitness as public fields, which XmlSerializer writes into the
 * profiler schema namespace.
 */
using System;
using System.Xml.Serialization;

namespace GaltaVan.NetMemProfiler.Core.Serialization
{
	[Serializable]
	[XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
	public sealed class ProcessInfo
	{
		public int Pid;
		public string MachineName;
		public string ProcessPath;
		public string ProcessName;
		public bool Is64Bit;
		public bool IsDotNet;
	}
}
