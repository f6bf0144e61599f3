/*
 * Describes one collected snapshot, with its time and its total and live byte counts, as an
 * XML-serializable object in the profiler's schema namespace.
 */
using System;
using System.Xml.Serialization;

namespace GaltaVan.NetMemProfiler.Core.Serialization
{
	[Serializable]
	[XmlType( Namespace = "http://schemas.galtavan.se/memprofiler" )]
	public class CollectedSnapshotInfo
	{
		public DateTime Time { get; set; }
		public long TotalBytesCount { get; set; }
		public long LiveBytesCount { get; set; }
	}
}
