using System;
using System.Globalization;
using System.IO;

using GaltaVan.Diagnostics;

namespace App
{
	/// <summary>
	/// nmpcore, the session host program: profiles a program with the main window shown (or
	/// without a window), or serves a remote profiler client in remote mode.
	/// <code>
	/// nmpcore [options] program [program arguments]
	/// nmpcore /RemoteMode:PORT [options]
	/// </code>
	/// An option is written /Name, /Name:value, -Name or -Name=value (name case ignored). The host
	/// options are named as the <see cref="SettingKeys"/>: NoGui, Silent, ShowGui[:true|false],
	/// RemoteMode:PORT, ProgramPath:PATH, ProgramArguments:TEXT, WorkingDirectory:FOLDER and
	/// ProcessPort:PORT. The logging options: Console and ColoredConsole log to the console too;
	/// LogDirectory:FOLDER writes FOLDER/nmpcore.log (without it each run writes a new
	/// nmpcore-TIME.log under the temp folder's logs folder). The first argument that is not an
	/// option names the program to profile; the arguments after it are the program's.
	/// </summary>
	internal static class NmpCore
	{
		/// <summary>
		/// No licence is checked or granted here, so the registration message shows while a
		/// session starts.
		/// </summary>
		private const bool Registered = false;

		[STAThread]
		private static int Main(string[] args)
		{
			HostOptions options = new HostOptions();
			bool useConsole = false;
			bool useColoredConsole = false;
			string logDirectory = null;
			int index = 0;
			for (; index < args.Length; index++)
			{
				string arg = args[index];
				if (arg.Length < 2 || (arg[0] != '/' && arg[0] != '-'))
				{
					break;
				}
				string name = arg.Substring(1);
				string value = null;
				int separator = name.IndexOfAny(new char[] { ':', '=' });
				if (separator >= 0)
				{
					value = name.Substring(separator + 1);
					name = name.Substring(0, separator);
				}
				SettingKeys key;
				if (string.Equals(name, "Console", StringComparison.OrdinalIgnoreCase))
				{
					useConsole = true;
				}
				else if (string.Equals(name, "ColoredConsole", StringComparison.OrdinalIgnoreCase))
				{
					useColoredConsole = true;
				}
				else if (string.Equals(name, "LogDirectory", StringComparison.OrdinalIgnoreCase))
				{
					if (string.IsNullOrEmpty(value))
					{
						return Usage("LogDirectory needs a folder.");
					}
					logDirectory = value;
				}
				else if (Enum.TryParse(name, true, out key) && Enum.IsDefined(typeof(SettingKeys), key))
				{
					object optionValue = ReadValue(key, value);
					if (optionValue == null)
					{
						return Usage("Invalid value for " + key + ": '" + value + "'.");
					}
					options.SetOption(key, optionValue);
				}
				else
				{
					// Not an option (e.g. an absolute path on Unix): the program to profile.
					break;
				}
			}
			if (index < args.Length)
			{
				options.SetOption(SettingKeys.ProgramPath, Path.GetFullPath(args[index]));
				if (index + 1 < args.Length)
				{
					string[] programArguments = new string[args.Length - index - 1];
					Array.Copy(args, index + 1, programArguments, 0, programArguments.Length);
					options.SetOption(SettingKeys.ProgramArguments, string.Join(" ", Array.ConvertAll(programArguments, Quote)));
				}
			}
			if (!options.HasOption(SettingKeys.ProgramPath) && !options.HasOption(SettingKeys.RemoteMode))
			{
				return Usage("No program to profile has been given.");
			}

			ProfilerSessionHost.ConfigureLogging(useColoredConsole, useConsole, logDirectory);
			ILogger logger = LoggerManager.GetLogger("nmpcore");
			new ProfilerSessionHost(options, Registered, logger).Run();
			return 0;
		}

		/// <summary>
		/// The value as the host reads it: true for NoGui and Silent (which take none), a bool for
		/// ShowGui (true when none), a port number for RemoteMode and ProcessPort, else the text.
		/// Null when the value does not fit.
		/// </summary>
		private static object ReadValue(SettingKeys key, string value)
		{
			switch (key)
			{
				case SettingKeys.NoGui:
				case SettingKeys.Silent:
					return value == null ? (object)true : null;
				case SettingKeys.ShowGui:
					bool show;
					if (value == null)
					{
						return true;
					}
					return bool.TryParse(value, out show) ? (object)show : null;
				case SettingKeys.RemoteMode:
				case SettingKeys.ProcessPort:
					int port;
					return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out port) ? (object)port : null;
				default:
					return string.IsNullOrEmpty(value) ? null : value;
			}
		}

		private static string Quote(string argument)
		{
			if (argument.Length > 0 && argument.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0)
			{
				return argument;
			}
			return "\"" + argument.Replace("\"", "\\\"") + "\"";
		}

		private static int Usage(string error)
		{
			Console.Error.WriteLine(error);
			Console.Error.WriteLine("Usage: nmpcore [/NoGui | /Silent | /ShowGui:true|false] [/WorkingDirectory:FOLDER] [/ProcessPort:PORT]");
			Console.Error.WriteLine("               [/Console] [/ColoredConsole] [/LogDirectory:FOLDER] program [program arguments]");
			Console.Error.WriteLine("       nmpcore /RemoteMode:PORT [/NoGui] [/Console] [/ColoredConsole] [/LogDirectory:FOLDER]");
			return 1;
		}
	}
}
