/*
 * Holds one static table that maps secondary flag names to integer values.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using GaltaVan.NetMemProfiler.Core.Serialization;

namespace Caching.Storage
{
	internal sealed class SecondaryFlagTables
	{
		static internal Dictionary<string, int> SecondaryNameValues;
	}
}
