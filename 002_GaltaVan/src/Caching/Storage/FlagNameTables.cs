/*
 * Groups five static lookup tables that map names to integer values, one each for protect, type,
 * state, allocation and miscellaneous flags.
 */
using System.Collections.Generic;
using System.Resources;
using System.CodeDom;

namespace Caching.Storage
{
	internal sealed class FlagNameTables
	{
		static internal Dictionary<string, int> ProtectNameValues;
		static internal Dictionary<string, int> TypeNameValues;
		static internal Dictionary<string, int> StateNameValues;
		static internal Dictionary<string, int> AllocNameValues;
		static internal Dictionary<string, int> MiscNameValues;

	}
}
