using System;
using System.Collections.Generic;

namespace A
{
	/// <summary>
	/// The options of the out-of-process UI, keyed by <see cref="OutOfProcOption"/>.
	/// </summary>
	internal enum OutOfProcOption
	{
		/// <summary>
		/// The name of the connection to the host (Visual Studio) that started this process.
		/// </summary>
		FM
	}

	/// <summary>
	/// The options the application object is created with, read from the command line. An option
	/// is written /Name:value or -Name=value, the name being a <see cref="OutOfProcOption"/> member (case
	/// ignored).
	/// </summary>
	internal sealed class OutOfProcOptions
	{
		private readonly Dictionary<OutOfProcOption, object> options = new Dictionary<OutOfProcOption, object>();

		/// <summary>
		/// Throws ArgumentException for an argument that is not a known option with a value.
		/// </summary>
		internal static OutOfProcOptions Read(string[] args)
		{
			OutOfProcOptions options = new OutOfProcOptions();
			foreach (string arg in args)
			{
				string name = arg.Length > 1 && (arg[0] == '/' || arg[0] == '-') ? arg.Substring(1) : null;
				int separator = name != null ? name.IndexOfAny(new char[] { ':', '=' }) : -1;
				OutOfProcOption key;
				if (separator <= 0 || separator == name.Length - 1
					|| !Enum.TryParse(name.Substring(0, separator), true, out key) || !Enum.IsDefined(typeof(OutOfProcOption), key))
				{
					throw new ArgumentException("Unknown option: '" + arg + "'.");
				}
				options.options[key] = name.Substring(separator + 1);
			}
			return options;
		}

		/// <summary>
		/// The value of the option, null when it is not given.
		/// </summary>
		internal object GetValue(OutOfProcOption key)
		{
			object value;
			options.TryGetValue(key, out value);
			return value;
		}
	}
}
