using System;
using System.Collections.Generic;

namespace GaltaVan.Profiler
{
	/// <summary>
	/// The profiler options that can be given on the command line.
	/// </summary>
	internal enum ArgumentKey
	{
		DebugMode,
		ReleaseBuild,
		LogPath,
		Enabled,
		FeatureEnabled,
		NativeProfilerPath,
		ProfilerPath,
		ApplicationDataPath
	}

	/// <summary>
	/// Reads profiler options from command line arguments written as <c>/Name</c>,
	/// <c>/Name:value</c> or <c>-Name=value</c>, where Name is an <see cref="ArgumentKey"/> (case
	/// ignored). An option without a value reads as true, "true" and "false" read as bool and any
	/// other value as its string. Arguments that name no option are skipped.
	/// </summary>
	internal sealed class ArgumentReader
	{
		private readonly Dictionary<ArgumentKey, object> values = new Dictionary<ArgumentKey, object>();

		internal ArgumentReader(string[] args)
		{
			if (args == null)
				return;

			foreach (string arg in args)
			{
				if (string.IsNullOrEmpty(arg) || (arg[0] != '/' && arg[0] != '-'))
					continue;

				string name = arg.Substring(1);
				string text = null;
				int separator = name.IndexOfAny(new char[] { ':', '=' });
				if (separator >= 0)
				{
					text = name.Substring(separator + 1);
					name = name.Substring(0, separator);
				}

				ArgumentKey key;
				if (name.Length == 0 || !Enum.TryParse(name, true, out key) || !Enum.IsDefined(typeof(ArgumentKey), key))
					continue;

				bool flag;
				if (text == null)
					values[key] = true;
				else if (bool.TryParse(text, out flag))
					values[key] = flag;
				else
					values[key] = text;
			}
		}

		internal bool IsPresent(ArgumentKey key)
		{
			return values.ContainsKey(key);
		}

		internal object GetValue(ArgumentKey key)
		{
			object value;
			values.TryGetValue(key, out value);
			return value;
		}
	}
}
